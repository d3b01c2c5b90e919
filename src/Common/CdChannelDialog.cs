/*
 * Edits one channel taken from a list view row. The constructor reads the name, unit and factor
 * from the row, and OnLoad copies them into the text boxes. Each box's Validating handler passes
 * its check to ConfigHelper along with the shared error provider, and OnOK writes the edited text
 * back into the three properties.
 */
using System;
using System.Windows.Forms;
using System.Globalization;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
  public partial class CdChannelDialog : Form
  {
    public string ChannelName { get; private set; }
    public string Unit { get; private set; }
    public float Factor { get; private set; }

    /// <summary>
    /// The row needs at least three columns: the text is the name, sub-item 1 is the unit and
    /// sub-item 2 is the factor, which is parsed with the current culture.
    /// </summary>
    public CdChannelDialog(ListViewItem channel)
    {
      InitializeComponent();
      ChannelName = channel.Text;
      Unit = channel.SubItems[1].Text;
      Factor = Convert.ToSingle(channel.SubItems[2].Text);
    }

    private void OnLoad (object sender, EventArgs e)
    {
      m_TextBoxName.Text = ChannelName;
      m_TextBoxUnit.Text = Unit;
      // Shows three decimals in the current culture, so 2.5 appears as "2.500"; OnOK parses it
      // back with the same culture.
      m_TextBoxFactor.Text = Factor.ToString("F3", CultureInfo.CurrentCulture);
    }

    //-------------------------------------------------------------------------
    // event handling for Name controls
    //-------------------------------------------------------------------------
    private void OnValidated (object sender, EventArgs e)
    {
      // Runs only after a box has passed validation, and clears any error mark left from an
      // earlier failed attempt.
      m_ErrorProvider.SetError((Control)sender, string.Empty);
    }

    private void OnNameValidating (object sender, System.ComponentModel.CancelEventArgs e)
    {
      ConfigHelper.ValidateDeviceNameControl(sender as Control, e, m_ErrorProvider);
    }

    private void OnUnitValidating (object sender, System.ComponentModel.CancelEventArgs e)
    {
      ConfigHelper.ValidateUnitControl(sender as Control, e, m_ErrorProvider);
    }

    private void OnFactorValidating (object sender, System.ComponentModel.CancelEventArgs e)
    {
      ConfigHelper.ValidateNumericControl(sender as Control, e, m_ErrorProvider);
    }

    /// <summary>
    /// The properties change only here; Cancel does not trigger validation and leaves the values
    /// read in the constructor.
    /// </summary>
    private void OnOK (object sender, EventArgs e)
    {
      ChannelName = m_TextBoxName.Text;
      Unit = m_TextBoxUnit.Text;
      Factor = Convert.ToSingle(m_TextBoxFactor.Text);
    }
  }
}
