using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Ionic.Zip;
using Microsoft.VisualBasic.ApplicationServices;
using Virtualization.ESXi;

public sealed class HostEntry
{
	public string Name;
	public ESXiClass Host;
	public long Id;
	public HostEntry(long id, ESXiClass host, string name)
	{
		Id = id;
		Host = host;
		Name = name;
	}
}

public sealed class LicenseChecker
{
	public static bool HasFeatureLicense()
	{
		if (AppConfig.ServiceContext.ServiceClient.GetServiceContent().about.fullName.ToUpperInvariant().Contains(StringTable.ni(-651287108)))
		{
			return true;
		}

		VimApi_60.ManagedObjectReference licenseManager = AppConfig.ServiceContext.ServiceClient.GetServiceContent().licenseManager;
		_ = (VimApi_60.ManagedObjectReference)AppConfig.ServiceContext.TaskWaiter.GetProperty(licenseManager, StringTable.ni(-651287122));
		VimApi_60.LicenseManagerLicenseInfo[] licenses = (VimApi_60.LicenseManagerLicenseInfo[])AppConfig.ServiceContext.TaskWaiter.GetProperty(licenseManager, StringTable.ni(-651287151));
		bool found = false;
		foreach (VimApi_60.KeyAnyValue property in licenses[0].properties)
		{
			VimApi_60.KeyValue keyValue = property.value as VimApi_60.KeyValue;
			if (property.value.GetType() == typeof(VimApi_60.KeyValue) && keyValue.key == StringTable.ni(-651287168))
			{
				found = true;
				break;
			}
		}
		return found;
	}
}

[EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("MyTemplate", "14.0.0.0")]
internal sealed class ConsoleApp : ConsoleApplicationBase
{
}

public sealed class ItemList
{
	public string Title;
	public List<StringPair> Items;
	public ItemList()
	{
		Title = string.Empty;
		Items = new List<StringPair>();
	}
}

public sealed class ApplicationError : ApplicationException
{
	public new string Message;
	public ApplicationError(string message = "")
		: base()
	{
		Message = string.Empty;
		this.Message = message;
		ConsoleFileLogger.WriteLogLine(StringTable.ni(-651292692));
	}
}

internal static class SharedState
{
	private static int readSource;
	private static int writeSink;

	public static void CopyVolatile(ref byte value)
	{
		value = (byte)Volatile.Read(ref readSource);
		Volatile.Write(ref writeSink, value);
	}

	public static void CopyVolatile(ref int value)
	{
		value = Volatile.Read(ref readSource);
		Volatile.Write(ref writeSink, value);
	}

	public static void CopyVolatile(ref long value)
	{
		value = Volatile.Read(ref readSource);
		Volatile.Write(ref writeSink, (int)(value));
	}

	public static void CopyVolatile(ref char value)
	{
		value = (char)(Volatile.Read(ref readSource));
		Volatile.Write(ref writeSink, value);
	}

	public static void ClearRange(Array array, int start, int length)
	{
		Array.Clear(array, start, length);
	}

	public static void ClearArray(Array array)
	{
		ClearRange(array, 0, array.GetLength(0));
	}
}

public sealed class ZipHelper
{
	public static void ExtractAll(string fileName)
	{
		using (ZipFile zipFile = new ZipFile(fileName))
		{
			string targetDirectory = Path.GetDirectoryName(fileName);
			string targetRoot = Path.GetFullPath(string.IsNullOrEmpty(targetDirectory) ? "." : targetDirectory);
			foreach (ZipEntry item in zipFile)
			{
				if (!IsInsideFolder(targetRoot, item.FileName))
				{
					continue;
				}
				item.Extract(targetDirectory);
			}
		}
	}

	private static bool IsInsideFolder(string rootFullPath, string entryName)
	{
		string root = rootFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? rootFullPath : rootFullPath + Path.DirectorySeparatorChar;
		string target = Path.GetFullPath(Path.Combine(rootFullPath, entryName));
		return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
	}

	public static void UpdateEntry(string zipfile, string fileToAdd)
	{
		using (ZipFile zipFile = ZipFile.Read(zipfile))
		{
			zipFile.UpdateFile(fileToAdd, string.Empty);
			zipFile.Save();
		}
	}
}

internal static class FeatureProbe
{
	private static readonly bool available;

	static FeatureProbe()
	{
		try
		{
			available = Type.GetType(StringTable.ni(-651282106)) != null;
		}
		catch
		{
			available = false;
		}
	}

	public static bool IsAvailable()
	{
		return available;
	}
}
