/*
 * Drives a USB light through the SDK so that call and presence states show as colours, alerts or
 * flashes. init_lib creates the SDK, builds dimmer custom colours, lists attached devices and
 * subscribes to device-change events. It must run first: the other methods return -ENXIO while the
 * SDK is null. set_device_state maps a state number to a light action and records it in currstate,
 * which select_device and the change handler read to restore the idle colour when devices appear.
 * shutdown_lib turns the light off, terminates the SDK and resets currstate, after which init_lib
 * can run again.
 */
using System;

namespace RALNEZO {

    public class DCBusylight : IHeadset {

        // "enums"
        /// <summary>
        /// Call states are 1 to 6; the presence values below share this same range of numbers, so
        /// the two sets must stay distinct.
        /// </summary>
        public const int PAL_AUDDEV_IDLE = 1;
        public const int PAL_AUDDEV_RINGING = 2;
        public const int PAL_AUDDEV_DIALING = 3;
        public const int PAL_AUDDEV_INCALL = 4;
        public const int PAL_AUDDEV_MUTED = 5;
        public const int PAL_AUDDEV_HELD = 6;

        /// <summary>
        /// Off is 0, below every call state, so currstate&lt;PAL_AUDDEV_IDLE means the light was
        /// left off.
        /// </summary>
        public const int BUSYLIGHT_OFF = 0;
        public const int BUSYLIGHT_ORANGE = 7;
        public const int BUSYLIGHT_RED = 8;
        public const int BUSYLIGHT_BLUE = 9;
        /// <summary>
        /// Equals PAL_AUDDEV_IDLE, so set_device_state treats it as idle and shows IdleColor.
        /// </summary>
        public const int BUSYLIGHT_GREEN = 1;

        /// <summary>
        /// Returned negated, as -2 when no device is found and -6 when the SDK is not initialised.
        /// </summary>
        public const int ENOENT = 2;
        public const int ENXIO = 6;

        protected Busylight.SDK busylight = null;
        /// <summary>
        /// Null until list_devices first runs, then replaced by each new listing.
        /// </summary>
        protected Busylight.IBusylightDevice[] devices = null;

        /// <summary>
        /// Last number passed to set_device_state, or BUSYLIGHT_OFF after shutdown or when no
        /// device is attached.
        /// </summary>
        protected int currstate = BUSYLIGHT_OFF;

        /// <summary>
        /// init_lib replaces these named colours with custom RGB values, except RingColor, which
        /// stays the named yellow.
        /// </summary>
        protected Busylight.BusylightColor IdleColor = Busylight.BusylightColor.Green;
        protected Busylight.BusylightColor RingColor = Busylight.BusylightColor.Yellow;
        protected Busylight.BusylightColor BusyColor = Busylight.BusylightColor.Red;
        protected Busylight.BusylightColor OrangeColor = Busylight.BusylightColor.Yellow;
        protected Busylight.BusylightColor RedColor = Busylight.BusylightColor.Red;
        protected Busylight.BusylightColor BlueColor = Busylight.BusylightColor.Blue;
        protected Busylight.BusylightColor GreenColor = Busylight.BusylightColor.Green;

        // primary interface functions - required.
        public DCBusylight() {
        }

        virtual public int init_lib(out IHeadset inst) {
            busylight = new Busylight.SDK(true);

            // GREEN == "Available"
            GreenColor = new Busylight.BusylightColor() {
                RedRgbValue = 0, GreenRgbValue = 70, BlueRgbValue = 10
            };
            // IdleColor and BusyColor refer to the same objects as GreenColor and RedColor.
            IdleColor = GreenColor;
            // Red == "busy"
            RedColor = new Busylight.BusylightColor() {
                RedRgbValue = 80, GreenRgbValue = 0, BlueRgbValue = 0
            };
            BusyColor = RedColor;
            // AMBER == "Away"
            OrangeColor = new Busylight.BusylightColor() {
                RedRgbValue = 70, GreenRgbValue = 30, BlueRgbValue = 0
            };
            BlueColor = new Busylight.BusylightColor() {
                RedRgbValue = 0, GreenRgbValue = 0, BlueRgbValue = 50
            };
            
            // Listing now sets devices before any change event arrives.
            list_devices();

            busylight.OnBusylightChanged += new Busylight.BusylightChangedDelegate(busylight_devices_changed);
            // inst receives this object; the result is 0 whenever this point is reached, and SDK
            // failures surface as exceptions.
            inst = this;

            // return 0 on success, or error code on failure
            return 0;
        }

        /// <summary>
        /// A null array and an empty array both count as no devices.
        /// </summary>
        public bool no_devices_available() {
            if (devices==null) {
                return true;
            }
            else {
                return devices.Length==0;
            }
        }

        /// <summary>
        /// Re-lists devices on each SDK change event. With none attached, only currstate is reset
        /// to off and the light is not driven. When devices exist and the light was off, it is set
        /// to idle so a newly plugged device shows the idle colour; any other state is left as it
        /// is.
        /// </summary>
        public void busylight_devices_changed() {
            Console.WriteLine("busylight device change event");
            if (busylight!=null) {
                list_devices();
                if (no_devices_available()) {
                    // indicate no devices.
                    currstate = BUSYLIGHT_OFF;
                }
                else {
                    // devices present, no state change
                    if (currstate<PAL_AUDDEV_IDLE) {
                        set_device_state(PAL_AUDDEV_IDLE);
                    }
                }
            }
        }

        public void list_devices() {
            // A null SDK yields an empty array, so devices is never null after this line.
            devices = busylight==null ? new Busylight.IBusylightDevice[0] : busylight.GetAttachedBusylightDeviceList();
            Console.WriteLine("list_devices: " + devices.Length + " devices");
            foreach (Busylight.IBusylightDevice ibl in devices) {
                // Logs one line per device: product id, supported features, then the HID path.
                String line = ibl.ProductID + ":";
                if (ibl.IsLightSupported) {
                    line += " LIGHT";
                }
                if (ibl.IsSoundSupported) {
                    line += " SOUND";
                }
                if (ibl.IsJingleClipSupport) {
                    line += " JINGLE";
                }
                if (ibl.IsInputEventSupported) {
                    line += " INPUT";
                }
                line += " @ " + ibl.HIDDevicePath;
                Console.WriteLine(line);
            }
        }

        /// <summary>
        /// The input and output names are not read; the call only checks that an SDK and a device
        /// exist, and re-lists once if the cached list is empty.
        /// </summary>
        virtual public int select_device(String input, String output) {
            if (busylight==null) {
                return -ENXIO;
            }
            if (no_devices_available()) {
                list_devices();
                if (no_devices_available()) {
                    return -ENOENT;
                }
            }
            // devices present, no state change
            if (currstate<PAL_AUDDEV_IDLE) {
                set_device_state(PAL_AUDDEV_IDLE);
            }
            return 0;
        }

        /// <summary>
        /// Call and presence numbers share one switch; an unmatched number drives no light but is
        /// still stored in currstate. Exceptions from the SDK calls propagate to the caller.
        /// </summary>
        virtual public int set_device_state(int state) {
            if (busylight==null) {
                return -ENXIO;
            }
            switch (state) {
                case PAL_AUDDEV_IDLE:
                    busylight.Light(IdleColor);
                    break;
                case PAL_AUDDEV_RINGING:
                    // Ringing uses an alert with the yellow colour and a sound clip at very low
                    // volume, not a plain light.
                    busylight.Alert(RingColor, Busylight.BusylightSoundClip.Alarm2, Busylight.BusylightVolume.VeryLow);
                    break;
                case PAL_AUDDEV_DIALING:
                case PAL_AUDDEV_INCALL:
                    busylight.Light(BusyColor);
                    break;
                case PAL_AUDDEV_MUTED:
                case PAL_AUDDEV_HELD:
                    // Muted and held both flash the busy colour against off.
                    busylight.ColorWithFlash(BusyColor, Busylight.BusylightColor.Off);
                    break;

                case BUSYLIGHT_ORANGE:
                    busylight.Light(OrangeColor);
                    break;
                case BUSYLIGHT_RED:
                    busylight.Light(RedColor);
                    break;
                case BUSYLIGHT_BLUE:
                    busylight.Light(BlueColor);
                    break;

                case BUSYLIGHT_OFF:
                    busylight.Light(Busylight.BusylightColor.Off);
                    break;
            }
            currstate = state;
            // return 0 on success, or error code on failure
            return 0;
        }

        virtual public int set_callback(IDeviceEventHandler cb) {
            // return 0 on success, or error code on failure
            return 0;
        }

        virtual public int set_ringing_to_speaker(int flag) {
            // discard
            // return 0 on success, or error code on failure
            return 0;
        }

        /// <summary>
        /// A second call only resets currstate, because busylight is null by then.
        /// </summary>
        virtual public void  shutdown_lib() {
            if (busylight!=null) {
                busylight.Light(Busylight.BusylightColor.Off);
                busylight.Terminate();
                busylight = null;
            }
            currstate = BUSYLIGHT_OFF;
        }
    
    }
}
