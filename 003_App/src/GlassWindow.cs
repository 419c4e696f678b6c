using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

[System.Runtime.InteropServices.ComVisible(false)]
public sealed class GlassWindow : Window
{
    private const int WM_DWMCOMPOSITIONCHANGED = 0x031E;
    private const int WM_DWMNCRENDERINGCHANGED = 0x031F;

    private EventHandler<ActiveChangedEventArgs> ActiveChangedInternal;
    private IntPtr hwnd;

    public GlassWindow()
        : base()
    {
    }

    public static void SetActive(bool dwmEnabled)
    {
        NativeMethods.SetLayeredWindows(dwmEnabled ? CompositionAction.Enable : CompositionAction.Disable);
    }

    public static bool IsActive()
    {
        return NativeMethods.IsLayeredWindows();
    }

    public void AddActiveChanged(EventHandler<ActiveChangedEventArgs> value)
    {
        EventHandler<ActiveChangedEventArgs> handler2;
        EventHandler<ActiveChangedEventArgs> activeChanged = this.ActiveChangedInternal;
        do
        {
            handler2 = activeChanged;
            EventHandler<ActiveChangedEventArgs> handler3 = (EventHandler<ActiveChangedEventArgs>)Delegate.Combine(handler2, value);
            activeChanged = System.Threading.Interlocked.CompareExchange<EventHandler<ActiveChangedEventArgs>>(ref this.ActiveChangedInternal, handler3, handler2);
        }
        while (activeChanged != handler2);
    }

    public void RemoveActiveChanged(EventHandler<ActiveChangedEventArgs> value)
    {
        EventHandler<ActiveChangedEventArgs> handler2;
        EventHandler<ActiveChangedEventArgs> activeChanged = this.ActiveChangedInternal;
        do
        {
            handler2 = activeChanged;
            EventHandler<ActiveChangedEventArgs> handler3 = (EventHandler<ActiveChangedEventArgs>)Delegate.Remove(handler2, value);
            activeChanged = System.Threading.Interlocked.CompareExchange<EventHandler<ActiveChangedEventArgs>>(ref this.ActiveChangedInternal, handler3, handler2);
        }
        while (activeChanged != handler2);
    }

    public void MakeTransparent()
    {
        HwndSource source = HwndSource.FromHwnd(hwnd);
        source.CompositionTarget.BackgroundColor = System.Windows.Media.Colors.Transparent;
        this.Background = System.Windows.Media.Brushes.Transparent;
    }

    public void AlignToElement(FrameworkElement element)
    {
        if (IsActive() && element != null)
        {
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            RECT rect1;
            NativeMethods.GetWindowRect(source.Handle, out rect1);
            RECT rect2;
            NativeMethods.GetClientRect(source.Handle, out rect2);
            Size windowBorderSize = new Size(((double)(rect1.GetRight() - rect1.Left)) - ((double)(rect2.GetRight() - rect2.Left)), ((double)(rect1.GetBottom() - rect1.Top)) - ((double)(rect2.GetBottom() - rect2.Top)));
            GeneralTransform transform = element.TransformToAncestor(this);
            Point position = transform.Transform(new Point((double)0, (double)0));
            Point bottomRight = transform.Transform(new Point((element.ActualWidth + windowBorderSize.Width), (element.ActualHeight + windowBorderSize.Height)));

            Margins rect = new Margins();
            rect.Left = (int)position.X;
            rect.Right = (int)(this.ActualWidth - bottomRight.X);
            rect.Top = (int)position.Y;
            rect.Bottom = (int)(this.ActualHeight - bottomRight.Y);

            NativeMethods.SetGlassHole(hwnd, ref rect);
        }
    }

    public void ClearRegion()
    {
        Margins rect = new Margins(true);
        NativeMethods.SetGlassHole(hwnd, ref rect);
    }

    private IntPtr GlassWindow_WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
    {
        if (msg == WM_DWMCOMPOSITIONCHANGED || msg == WM_DWMNCRENDERINGCHANGED)
        {
            if (ActiveChangedInternal != null)
            {
                ActiveChangedInternal(this, new ActiveChangedEventArgs(IsActive()));
            }

            handled = true;
        }

        return IntPtr.Zero;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        WindowInteropHelper wih = new WindowInteropHelper(this);
        hwnd = wih.Handle;

        HwndSource source = HwndSource.FromHwnd(hwnd);
        source.AddHook(new HwndSourceHook(GlassWindow_WndProc));

        this.ClearRegion();
    }
}
