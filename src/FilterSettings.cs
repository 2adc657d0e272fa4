/*
 * Holds one wheel position's filter name and focus offset, loaded from registry values keyed by
 * the position number; Save writes edits back under the same keys.
 */
namespace USB.FilterWheel.Controller {
	public class FilterSettings {
		private readonly int _position;
		private readonly RegistrySettings _registrySettings;

		public FilterSettings(string wheelId, int position) {
			_registrySettings = new RegistrySettings(wheelId);
			_position = position;
			// For position 3, this reads "FilterName3" and falls back to "Filter 3".
			FilterName = _registrySettings.GetStringValue("FilterName" + position, "Filter " + position);
			FocusOffset = _registrySettings.GetIntValue("FocusOffset" + position, 0);
		}

		public string FilterName { get; set; }
		public int FocusOffset { get; set; }

		public int Position {
			get { return _position; }
		}

		internal void Save() {
			_registrySettings.SetStringValue("FilterName" + _position, FilterName);
			_registrySettings.SetIntValue("FocusOffset" + _position, FocusOffset);
		}
	}
}
