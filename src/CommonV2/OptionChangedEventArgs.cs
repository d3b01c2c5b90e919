/*
 * Event data that pairs a config node with a boolean new option value; both are set in the
 * constructor and can be changed later.
 */
using System;
using Mivotor.Chromeleon.DDK.IC.Common;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
	public class OptionChangedEventArgs : EventArgs
	{
		public bool NewOption { get; set; }
		public ConfigNode ConfigNode { get; set; }
		public OptionChangedEventArgs(ConfigNode configNode, bool newOption)
		{
			ConfigNode = configNode;
			NewOption = newOption;
		}
	}
}
