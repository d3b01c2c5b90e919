namespace Mivotor.Chromeleon.DDK.IC.Common
{
  partial class CdChannelDialog
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CdChannelDialog));
        this.m_TextBoxFactor = new System.Windows.Forms.TextBox();
        this.m_TextBoxUnit = new System.Windows.Forms.TextBox();
        this.label3 = new System.Windows.Forms.Label();
        this.label2 = new System.Windows.Forms.Label();
        this.m_TextBoxName = new System.Windows.Forms.TextBox();
        this.label1 = new System.Windows.Forms.Label();
        this.m_ButtonCancel = new System.Windows.Forms.Button();
        this.m_ErrorProvider = new System.Windows.Forms.ErrorProvider(this.components);
        this.m_ButtonOK = new System.Windows.Forms.Button();
        ((System.ComponentModel.ISupportInitialize)(this.m_ErrorProvider)).BeginInit();
        this.SuspendLayout();
        // 
        // m_TextBoxFactor
        // 
        resources.ApplyResources(this.m_TextBoxFactor, "m_TextBoxFactor");
        this.m_TextBoxFactor.Name = "m_TextBoxFactor";
        this.m_TextBoxFactor.Validated += new System.EventHandler(this.OnValidated);
        this.m_TextBoxFactor.Validating += new System.ComponentModel.CancelEventHandler(this.OnFactorValidating);
        // 
        // m_TextBoxUnit
        // 
        resources.ApplyResources(this.m_TextBoxUnit, "m_TextBoxUnit");
        this.m_TextBoxUnit.Name = "m_TextBoxUnit";
        this.m_TextBoxUnit.Validated += new System.EventHandler(this.OnValidated);
        this.m_TextBoxUnit.Validating += new System.ComponentModel.CancelEventHandler(this.OnUnitValidating);
        // 
        // label3
        // 
        resources.ApplyResources(this.label3, "label3");
        this.label3.Name = "label3";
        // 
        // label2
        // 
        resources.ApplyResources(this.label2, "label2");
        this.label2.Name = "label2";
        // 
        // m_TextBoxName
        // 
        resources.ApplyResources(this.m_TextBoxName, "m_TextBoxName");
        this.m_TextBoxName.Name = "m_TextBoxName";
        this.m_TextBoxName.Validated += new System.EventHandler(this.OnValidated);
        this.m_TextBoxName.Validating += new System.ComponentModel.CancelEventHandler(this.OnNameValidating);
        // 
        // label1
        // 
        resources.ApplyResources(this.label1, "label1");
        this.label1.Name = "label1";
        // 
        // m_ButtonCancel
        // 
        resources.ApplyResources(this.m_ButtonCancel, "m_ButtonCancel");
        this.m_ButtonCancel.CausesValidation = false;
        this.m_ButtonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.m_ButtonCancel.Name = "m_ButtonCancel";
        this.m_ButtonCancel.UseVisualStyleBackColor = true;
        // 
        // m_ErrorProvider
        // 
        this.m_ErrorProvider.ContainerControl = this;
        // 
        // m_ButtonOK
        // 
        this.m_ButtonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
        resources.ApplyResources(this.m_ButtonOK, "m_ButtonOK");
        this.m_ButtonOK.Name = "m_ButtonOK";
        this.m_ButtonOK.UseVisualStyleBackColor = true;
        this.m_ButtonOK.Click += new System.EventHandler(this.OnOK);
        // 
        // CdChannelDlg
        // 
        this.AcceptButton = this.m_ButtonOK;
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
        this.CancelButton = this.m_ButtonCancel;
        resources.ApplyResources(this, "$this");
        this.Controls.Add(this.m_TextBoxFactor);
        this.Controls.Add(this.m_TextBoxUnit);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.m_TextBoxName);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.m_ButtonCancel);
        this.Controls.Add(this.m_ButtonOK);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "CdChannelDlg";
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.Load += new System.EventHandler(this.OnLoad);
        ((System.ComponentModel.ISupportInitialize)(this.m_ErrorProvider)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    #endregion

    private System.Windows.Forms.TextBox m_TextBoxFactor;
    private System.Windows.Forms.TextBox m_TextBoxUnit;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.TextBox m_TextBoxName;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Button m_ButtonOK;
    private System.Windows.Forms.Button m_ButtonCancel;
    private System.Windows.Forms.ErrorProvider m_ErrorProvider;
  }
}
