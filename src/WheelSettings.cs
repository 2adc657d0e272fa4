/*
 * Holds one wheel's port, rotation direction and per-slot filter settings, loaded from and saved
 * to registry values keyed by the wheel id. Loading probes the wheel through a WheelController to
 * learn its slot count and builds one FilterSettings per slot; a failed probe leaves no positions.
 * Changing DefaultPort reprobes, and FiltersChanged fires after each probe.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace USB.FilterWheel.Controller
{
    public class WheelSettings
    {
        public event EventHandler<EventArgs> FiltersChanged;
        public FilterSettings[] Positions = new FilterSettings[0];
        readonly RegistrySettings _registrySettings;
        string _defaultPort;

        public WheelSettings(string wheelId)
        {
            _registrySettings = new RegistrySettings(wheelId);
            Initialize();
        }

        public string WheelId
        {
            get { return _registrySettings.WheelId; }
        }

        void Initialize()
        {
            // Assigning the property rather than the field reprobes whenever the stored port
            // differs from the current one; the call below refreshes anyway, so Revert reloads
            // slots and direction even with an unchanged port.
            DefaultPort = _registrySettings.GetStringValue("COMPort", "");

            InitializeSlotsAndDirection();
        }

        void InitializeSlotsAndDirection()
        {
            try
            {
                // The controller is given these settings and is disposed once the slot count is
                // read.
                using (WheelController wc = new WheelController(this))
                {
                    int slots = wc.Slots;

                    Positions = new FilterSettings[slots];

                    for (int i = 0; i < slots; i++)
                    {
                        // Slot numbers passed to FilterSettings are one-based.
                        Positions[i] = new FilterSettings(_registrySettings.WheelId, i + 1);
                    }
                }
            }
            catch (Exception)
            {
                // Any exception while probing yields zero positions instead of propagating.
                Positions = new FilterSettings[0];
            }
            if (FiltersChanged != null)
            {
                FiltersChanged(this, null);
            }

            Direction = (WheelDirection) Enum.Parse(typeof (WheelDirection),
                                                    _registrySettings.GetStringValue("Direction",
                                                                                     WheelDirection.Forward.ToString())
                    );
        }

        public void Save()
        {
            _registrySettings.SetStringValue("COMPort", DefaultPort);
            _registrySettings.SetStringValue("Direction", Direction.ToString());

            foreach (FilterSettings position in Positions)
            {
                position.Save();
            }
        }

        public void Revert()
        {
            Initialize();
        }

        public string DefaultPort
        {
            get
            {
                return _defaultPort;
            }
            set
            {
                if (value != _defaultPort)
                {
                    _defaultPort = value;
                    InitializeSlotsAndDirection();
                }
                
            }
        }

        public WheelDirection Direction { get; set; }

        public int[] GetFocusOffsets()
        {
            return Positions.Select(x => x.FocusOffset).ToArray();
        }

        public string[] GetNames()
        {
            // Missing names become empty strings; both arrays follow Positions order.
            return Positions.Select(x => x.FilterName ?? "").ToArray();
        }
    }
}
