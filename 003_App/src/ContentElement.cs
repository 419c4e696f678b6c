/*
 * Abstract TextContainer base that adds an enabled flag, false until SetEnabled is called.
 * ContentProperty sends XAML child content to Items.
 */
using System.Runtime.InteropServices;
using System.Windows.Markup;

[ComVisible(false)]
[ContentProperty("Items")]
public abstract class ContentElement : TextContainer
{
	protected ContentElement()
	{
	}

	protected ContentElement(string a) : base(a)
	{
	}

	protected ContentElement(string a, string @as) : base(a, @as)
	{
	}

	public bool IsEnabled()
	{
		return enabled;
	}

	public void SetEnabled(bool value)
	{
		enabled = value;
	}

	private bool enabled;
}
