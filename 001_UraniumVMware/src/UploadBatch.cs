using System;
using System.IO;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

public sealed class UploadBatch
{
	public static void UploadFiles(string[] paths, string localFolder, string key, bool asArchive, bool isExport)
	{
		string sourceUrl = string.Empty;
		string fileName = string.Empty;
		string pathList = string.Empty;
		string[] array = paths;
		for (int i = 0; i < array.Length; i = checked(i + 1))
		{
			string item = array[i];
			if (Operators.CompareString(pathList, string.Empty, false) != 0)
			{
				pathList += "-";
			}
			pathList += item;
		}
		ConsoleFileLogger.WriteLogLine(Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Interaction.IIf(isExport, "Exporting '", "Importing '"), ", items: "), paths.Length), ", items: "), pathList)));
		try
		{
			string[] array2 = paths;
			for (int i = 0; i < array2.Length; i = checked(i + 1))
			{
				string path = array2[i];
				sourceUrl = UrlHelper.BuildKeyedUrl(path, key, AppConfig.ServiceContext);
				if (path.Contains("/"))
				{
					fileName = path.Substring(checked(path.LastIndexOf("/") + 1));
				}
				else
				{
					fileName = path.Substring(checked(path.LastIndexOf("/") + 2));
				}
				ResumableDownloader downloader = new ResumableDownloader();
				if (asArchive)
				{
					downloader.DownloadAndVerifyZip(sourceUrl, localFolder + "\\" + fileName + ".vm");
					continue;
				}
				bool flag = false;
				int num = 0;
				string targetPath = string.Empty;
				targetPath = localFolder + "\\" + fileName;
				while (!flag)
				{
					try
					{
						ResumableDownloader current = downloader;
						string url = sourceUrl;
						string target = targetPath;
						ServiceContext context = null;
						flag = current.DownloadWithBuffers(url, target, ref context);
					}
					catch (ConfigurationFailureException ex)
					{
						ProjectData.SetProjectError(ex);
						throw;
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						ConsoleFileLogger.WriteLogLine(ex.Message);
						Thread.Sleep(5000);
						num = checked(num + 1);
						if (num > 20)
						{
							throw;
						}
						ProjectData.ClearProjectError();
					}
				}
			}
		}
		catch (ConfigurationFailureException ex3)
		{
			ProjectData.SetProjectError(ex3);
			throw;
		}
		catch (Exception ex3)
		{
			ProjectData.SetProjectError(ex3);
			int procCode = Conversions.ToInteger(Interaction.IIf(isExport, 7, 6));
			throw new VimException(procCode, "Failed to Import items. Source Path: '" + sourceUrl + "'" + ". Message: '" + ex3.Message + "'.", true);
		}
		ConsoleFileLogger.WriteLogLine(Conversions.ToString(Interaction.IIf(isExport, "Exporting Items to OVF succeeded", "Importing Items to OVF Succeeded")));
	}

	public static void UploadProject(ItemList list, string extension, string folder, string variant, bool zipped)
	{
		checked
		{
			foreach (StringPair item in list.Items)
			{
				string text = UrlHelper.EscapeValue(extension);
				string text2 = UrlHelper.EscapeValue(folder);
				text2 = text2.Replace("\\", "/");
				string text3 = UrlHelper.EscapeValue(variant);
				text3 = text3.Replace("\\", "/");
				string text4 = UrlHelper.EscapeValue(Path.GetFileName(item.Key));
				if (Operators.CompareString(list.Title, string.Empty, false) != 0 && !((Operators.CompareString(item.Value, string.Empty, false) == 0) | (Operators.CompareString(item.Value, list.Title, false) == 0)))
				{
					text4 = item.Value + "/" + text4;
				}
				string targetUrl = AppConfig.ServiceContext.ServiceClient.BaseUrl.Replace("\\", "/") + "/" + text2 + "/" + text4 + ".vm" + text3 + "." + text;
				try
				{
					ResumableDownloader downloader = new ResumableDownloader();
					if (zipped)
					{
						downloader.UploadZipEntries(item.Key + ".vm", targetUrl);
					}
					else
					{
						downloader.UploadFile(item.Key, targetUrl);
					}
				}
				catch (ConfigurationFailureException ex)
				{
					ProjectData.SetProjectError(ex);
					throw;
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					throw new UploadException(12, ex.Message);
				}
			}
		}
	}

	public static void UploadFileList(string[] paths, string key, bool isExport, string prefix, string suffix, string root)
	{
		string sourceUrl = string.Empty;
		string targetUrl = string.Empty;
		string pathList = string.Empty;
		string[] array = paths;
		for (int i = 0; i < array.Length; i = checked(i + 1))
		{
			string item = array[i];
			if (Operators.CompareString(pathList, string.Empty, false) != 0)
			{
				pathList += "-";
			}
			pathList += item;
		}
		ConsoleFileLogger.WriteLogLine(Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Interaction.IIf(isExport, "Export", "Import"), ", items: "), paths.Length), ", items: "), pathList)));
		try
		{
			string[] array2 = paths;
			for (int i = 0; i < array2.Length; i = checked(i + 1))
			{
				string path = array2[i];
				sourceUrl = UrlHelper.BuildKeyedUrl(path, key, AppConfig.ServiceContext);
				targetUrl = UrlHelper.BuildLegacyUrl(path, root, prefix, suffix, AppConfig.TargetContext);
				ResumableDownloader downloader = new ResumableDownloader();
				bool flag = false;
				int num = 0;
				while (!flag)
				{
					try
					{
						flag = downloader.MirrorFile(sourceUrl, targetUrl);
					}
					catch (ConfigurationFailureException ex)
					{
						ProjectData.SetProjectError(ex);
						throw;
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						ConsoleFileLogger.WriteLogLine(ex.Message);
						Thread.Sleep(5000);
						num = checked(num + 1);
						if (num > 20)
						{
							throw;
						}
						ProjectData.ClearProjectError();
					}
				}
			}
		}
		catch (ConfigurationFailureException ex3)
		{
			ProjectData.SetProjectError(ex3);
			throw;
		}
		catch (Exception ex3)
		{
			ProjectData.SetProjectError(ex3);
			int procCode = Conversions.ToInteger(Interaction.IIf(isExport, 7, 6));
			throw new VimException(procCode, "Failed to Import items. Source Path: '" + sourceUrl + "'" + ". Message: '" + ex3.Message + "'.", true);
		}
		ConsoleFileLogger.WriteLogLine(Conversions.ToString(Interaction.IIf(isExport, "Export Succeeded", "Import Succeeded")));
	}
}
