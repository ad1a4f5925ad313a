namespace Korzh.EasyQuery.WinControls
{
    /// <summary>
    /// Represents the method that handles the BeforeRollUp event.
    /// </summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/BeforeRollUpEventHandler/*'/>
    public delegate void BeforeRollUpEventHandler(object sender, BeforeRollUpEventArgs e);
}
