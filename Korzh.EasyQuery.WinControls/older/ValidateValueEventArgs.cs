namespace Korzh.EasyQuery.WinControls
{
    /// <summary>Represents the method that will handle the <see cref="CondValueCtrl.ValidateValue" qualify="true"/> event.</summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/ValidateValueEventHandler/*'/>
    public delegate void ValidateValueEventHandler(object sender, ValidateValueEventArgs e);
}
