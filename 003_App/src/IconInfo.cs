/*
 * Holds a host and port together with the text they were formatted into or parsed from, where the
 * text has the form "host,port" and is split on a single comma. Both constructors and SetFromText
 * check their input before assigning anything. SetHost and SetPort leave the stored text
 * unchanged. Equality and hashing use all three fields.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

[ComVisible(false)]
public struct IconInfo
{
	public IconInfo(string host, int port)
	{
		// Clearing the struct first lets SetPort, an instance method, be called before every field
		// is assigned.
		this = default(IconInfo);
		if (string.IsNullOrEmpty(host))
		{
			throw new ArgumentNullException(ResourceLookup.con(-925631099));
		}
		this.host = host;
		SetPort(port);
		// Formatting with the invariant culture keeps the port digits independent of the current
		// locale.
		text = string.Format(CultureInfo.InvariantCulture, ResourceLookup.con(-925631096), new object[]
		{
			host,
			port
		});
	}

	public IconInfo(string text)
	{
		this = default(IconInfo);
		if (string.IsNullOrEmpty(text))
		{
			throw new ArgumentNullException(ResourceLookup.con(-925631074));
		}
		string[] parts = text.Split(separators);
		// Exactly two non-empty parts are required: "db,1433" passes, while "db", "db,1433,x" and
		// ",1433" are rejected.
		if (parts.Length != 2 || string.IsNullOrEmpty(parts[0]) || string.IsNullOrEmpty(parts[1]))
		{
			throw new ArgumentException(LocalizedStrings.GetMessage29(), ResourceLookup.con(-925631071));
		}
		host = parts[0];
		// int.Parse still throws for a port like "abc" or one beyond int range, and the parsed
		// port is not range-checked.
		SetPort(int.Parse(parts[1], CultureInfo.InvariantCulture));
		this.text = text;
	}

	public string GetHost()
	{
		return host;
	}

	public void SetHost(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			throw new ArgumentNullException(ResourceLookup.con(-925631052));
		}
		host = value;
	}

	public int GetPort()
	{
		return port;
	}

	public void SetPort(int value)
	{
		port = value;
	}

	public string GetText()
	{
		return text;
	}

	public void SetFromText(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			throw new ArgumentNullException(ResourceLookup.con(-925631041));
		}
		string[] parts = value.Split(separators);
		if (parts.Length != 2 || string.IsNullOrEmpty(parts[0]) || string.IsNullOrEmpty(parts[1]))
		{
			throw new ArgumentException(LocalizedStrings.GetMessage29(), ResourceLookup.con(-925631038));
		}
		// The port is parsed before anything is assigned, so if it fails to parse, host, port and
		// text keep their old values.
		int newPort = int.Parse(parts[1], CultureInfo.InvariantCulture);
		SetHost(parts[0]);
		SetPort(newPort);
		text = value;
	}

	public static bool operator ==(IconInfo left, IconInfo right)
	{
		return left.host == right.host && left.text == right.text && left.GetPort() == right.GetPort();
	}

	public static bool operator !=(IconInfo left, IconInfo right)
	{
		return !(left == right);
	}

	public override bool Equals(object obj)
	{
		return obj != null && obj is IconInfo && this == (IconInfo)obj;
	}

	public override int GetHashCode()
	{
		int num = host == null ? 0 : host.GetHashCode();
		num = num * 31 + (text == null ? 0 : text.GetHashCode());
		return num * 31 + GetPort().GetHashCode();
	}

	private string host;

	private string text;

	private int port;

	private static char[] separators = new char[]
	{
		','
	};
}
