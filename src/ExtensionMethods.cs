/*
 * Clamps a value into the track bar's Minimum–Maximum range before setting it; 150 on a 0–100
 * range sets 100.
 */
using System;
using System.Windows.Forms;

namespace USB.FilterWheel.Controller {
	internal static class ExtensionMethods {
		public static void SafeSetValueInRange(this TrackBar target, int value) {
			target.Value = Math.Min(target.Maximum, Math.Max(target.Minimum, value));
		}
	}
}
