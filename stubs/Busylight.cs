// Stand-in for the Busylight SDK (Busylight.dll), which drives a USB light and is served by no
// registry. It holds only what src/ calls: the attached lights come from BUSYLIGHT_DEVICES (unset
// means 1, 0 means none), and what they are told is written on standard error, one line a light.
using System;

namespace Busylight {

    public delegate void BusylightChangedDelegate();

    public enum BusylightSoundClip { Alarm2 }

    public enum BusylightVolume { VeryLow }

    public class BusylightColor {
        public int RedRgbValue { get; set; }
        public int GreenRgbValue { get; set; }
        public int BlueRgbValue { get; set; }

        public static BusylightColor Off { get { return new BusylightColor(); } }
        public static BusylightColor Green { get { return new BusylightColor() { GreenRgbValue = 255 }; } }
        public static BusylightColor Yellow { get { return new BusylightColor() { RedRgbValue = 255, GreenRgbValue = 255 }; } }
        public static BusylightColor Red { get { return new BusylightColor() { RedRgbValue = 255 }; } }
        public static BusylightColor Blue { get { return new BusylightColor() { BlueRgbValue = 255 }; } }

        public override String ToString() {
            return RedRgbValue + "," + GreenRgbValue + "," + BlueRgbValue;
        }
    }

    public interface IBusylightDevice {
        String ProductID { get; }
        String USBID { get; }
        String FirmwareRelease { get; }
        String HIDDevicePath { get; }
        bool IsLightSupported { get; }
        bool IsSoundSupported { get; }
        bool IsJingleClipSupport { get; }
        bool IsInputEventSupported { get; }
    }

    class StandInDevice : IBusylightDevice {
        public String ProductID { get; set; }
        public String USBID { get { return "stand-in"; } }
        public String FirmwareRelease { get { return "0"; } }
        public String HIDDevicePath { get; set; }
        public bool IsLightSupported { get { return true; } }
        public bool IsSoundSupported { get { return true; } }
        public bool IsJingleClipSupport { get { return false; } }
        public bool IsInputEventSupported { get { return false; } }
    }

    public class SDK {
        // Nothing is plugged in while it runs, so this is never raised.
        public event BusylightChangedDelegate OnBusylightChanged;

        public SDK(bool enableDebug) {
        }

        public IBusylightDevice[] GetAttachedBusylightDeviceList() {
            String count = Environment.GetEnvironmentVariable("BUSYLIGHT_DEVICES");
            IBusylightDevice[] devices = new IBusylightDevice[String.IsNullOrEmpty(count) ? 1 : Convert.ToInt32(count)];
            for (int i=0; i<devices.Length; i++) {
                devices[i] = new StandInDevice() {
                    ProductID = "Busylight stand-in " + (i+1), HIDDevicePath = "stand-in/" + (i+1)
                };
            }
            return devices;
        }

        private void Show(String what) {
            for (int i=1; i<=GetAttachedBusylightDeviceList().Length; i++) {
                Console.Error.WriteLine("busylight " + i + ": " + what);
            }
        }

        public void Light(BusylightColor color) {
            Show("light " + color);
        }

        public void Alert(BusylightColor color, BusylightSoundClip clip, BusylightVolume volume) {
            Show("alert " + color + " " + clip + " " + volume);
        }

        public void ColorWithFlash(BusylightColor color, BusylightColor flashColor) {
            Show("flash " + color + " / " + flashColor);
        }

        public void Terminate() {
            Console.Error.WriteLine("busylight: terminated");
        }
    }
}
