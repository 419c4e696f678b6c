/*
 * Forwards its context and flag unchanged to BaseComponent and adds no behaviour of its own.
 */
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

internal sealed class ViewHostProxy : BaseComponent, IHostMarker, IScopedHost, IAnnotated
{
    public ViewHostProxy(HostContext2 context, bool flag) : base(context, flag)
    {
    }
}
