/*
 * Stores an enabled flag whose setter reports each write to listeners through the base class's
 * changing and changed notifications.
 */
using System.Windows.Forms;

internal class SwitchState : NotifyingObject {
    private bool enabled;

    public SwitchState() {
    }

    public SwitchState( string name, string displayName ) : base( name, displayName ) {
    }

    public bool GetEnabled() {
        return enabled;
    }

    /// <summary>
    /// Notifies on every call, even when the value is unchanged, with the same looked-up property
    /// name before and after the assignment.
    /// </summary>
    public void SetEnabled( bool value ) {
        OnPropertyChanging( ResourceLookup.GetString( -925693782 ) );
        enabled = value;
        OnPropertyChanged( ResourceLookup.GetString( -925693782 ) );
    }
}
