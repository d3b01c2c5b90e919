/*
 * Tracks whether a hardware option is installed by comparing the latest reported state with a
 * stored baseline. Reset puts both states at NotSet. The first value assigned afterwards, directly
 * or through FromBytes, also becomes the baseline. OptionChanged therefore turns true only when a
 * later value differs from the baseline, and stays true until UpdateOption adopts the current
 * state as the new baseline.
 */
using System.Text;
using Mivotor.Chromeleon.DDK.IC.CommonV2.Communication;

namespace Mivotor.Chromeleon.DDK.IC.CommonV2
{
	public class HardwareOption
	{
		public IFirmwareCommandInfo FirmwareCommandInfo { get; private set; }

		public bool OptionChanged => ((m_Installed != m_PreviousInstalled)
		              && (m_Installed != InstallState.NotSet)
		              && (m_PreviousInstalled != InstallState.NotSet));

		public bool Installed
		{
			get { return m_Installed == InstallState.Installed; }
			set
			{
				m_Installed = value ? InstallState.Installed : InstallState.Uninstalled;
				if (m_PreviousInstalled == InstallState.NotSet)
				{
					m_PreviousInstalled = m_Installed;
				}
			}
		}

		public enum InstallState
		{
			Uninstalled,
			Installed,
			NotSet
		};

		private InstallState m_Installed;
		private InstallState m_PreviousInstalled;

		public HardwareOption(IFirmwareCommandInfo firmwareCommandInfo)
		{
			FirmwareCommandInfo = firmwareCommandInfo;
			Reset();
		}


		public void FromBytes(byte[] bytes)
		{
			// Parses the ASCII text as a byte number: "0" means uninstalled and any value from 1
			// to 255 means installed. Empty, non-numeric or out-of-range text makes byte.Parse
			// throw.
			Installed = byte.Parse(Encoding.ASCII.GetString(bytes)) != 0;
		}

		public void UpdateOption()
		{
			m_PreviousInstalled = m_Installed;
		}

		public void Reset()
		{
			m_Installed = InstallState.NotSet;
			m_PreviousInstalled = InstallState.NotSet;
		}
		public override string ToString()
		{
			return Installed ? "1" : "0";
		}
	}
}
