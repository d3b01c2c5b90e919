using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Permissions;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
  /// <summary>
  /// With CheckBoxes shown, a double-click notification is rewritten so that it does not reach the
  /// ListView as a plain double-click.
  /// </summary>
  public class CheckBoxesListView : ListView
  {
    [SecurityPermissionAttribute (SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
    protected override void WndProc(ref Message m)
    {
      // 0x004E is WM_NOTIFY, so this is a notification reflected back to the control.
      if( m.Msg == (NativeMethods.WM_REFLECT + 0x004E) )
      {
        if(!HandleReflectNotify( ref m ))
        {
          base.WndProc (ref m);
        }
        return;
      }
      base.WndProc (ref m);
    }

    internal bool HandleReflectNotify(ref Message m)
    {
      var eventConsumed = false;

      // map NMHDR structure
      var nmhdr = (NativeMethods.NMHDR) m.GetLParam(typeof(NativeMethods.NMHDR));

      // map double click into a right double click when CheckBoxes are displayed
      if(nmhdr.code == NativeMethods.NM_DBLCLK && CheckBoxes)
      {
        // -3 - 3 = -6, the Win32 NM_RDBLCLK code.
        nmhdr.code = NativeMethods.NM_DBLCLK - 3;
        // Writes the changed code back into the native structure so the base handler sees it.
        // There is no old memory to free.
        Marshal.StructureToPtr(nmhdr, m.LParam, false);
      }

      return eventConsumed;
    }
  }

  internal class NativeMethods
  {
    public const int WM_USER = 0x0400;
    public const int WM_REFLECT = 0x2000;
    public const int NM_DBLCLK = -3;

    public NativeMethods()
    {
    }

    ///<summary>
    /// Contains information about a notification message.
    /// </summary>
    public struct NMHDR
    {
      /// <summary>
      /// Field order and types must match the native NMHDR layout.
      /// </summary>
      public IntPtr hwndFrom; // window handle of control sending message
      public UIntPtr idFrom;  // identifier of control sending message
      public int    code;     // notification code
    }
  }
}
