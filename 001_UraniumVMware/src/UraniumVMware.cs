/*
 * Works out where the next incremental VMware disk backup of a VM goes, and provides the helpers
 * that this work and the rest of the program use. BackupJob2.ResolveIncremental scans
 * BaseFolder\VmName for chain folders and uses BackupReader.OpenBackup to pick the one with the
 * newest journal timestamp. It then walks that folder's snapshot subfolders in date order,
 * matching each run's old change ids against the change ids accepted so far, to find how long the
 * chain stays unbroken. BackupReader.RefreshDiskChangeId then copies each disk's last change id
 * from its side file, and ResolveIncremental records ResultPath and clears IsPending. Alongside
 * sit an error-code enum, an exception that logs when it is built, a passphrase-keyed string
 * cipher, reflection helpers that split and rebuild type modifiers, and an MD5 hex digest of a
 * string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Security.Cryptography;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using CommonLogic;
using CommonLogic.Components;
using CommonLogic.Const;
using Virtualization;
using Virtualization.ESXi;
using ESXi = Virtualization.ESXi;
#pragma warning disable 0105

/// <summary>
/// Holds a process-wide abort flag and the numeric codes that backup failures carry, such as
/// XmlNotFound (8), which OpenBackup and ResolveIncremental raise.
/// </summary>
internal static class AbortSettings
{
	/// <summary>
	/// A mutable static shared by every caller; it starts as false.
	/// </summary>
	public static bool Enabled = false;
	/// <summary>
	/// The values are not a dense range: the list and restore codes sit at 51 and 61 and GENERIC at
	/// 100, so integers stored elsewhere must use these exact numbers when cast back.
	/// </summary>
	public enum BackupErrorCode
	{
		ABORT = -1,
		INSUFFPARAM = 1,
		MD5CHECK = 2,
		VMNOTFOUND = 3,
		CREATINGLOCALDIR = 4,
		CONNECTION = 5,
		DOWNLOADCONFIG = 6,
		DOWNLOADDISK = 7,
		XmlNotFound = 8,
		DISKNOTSNAP = 9,
		MAKINGDIR = 10,
		AUTHENTICATION = 11,
		RESTORINGVM = 12,
		SUSPENDED = 13,
		VMNOTCOMPATIBLE = 14,
		REGISTERVM = 15,
		SNAPSHOT = 16,
		CONNECTION_XPCHECK = 17,
		VDDK_PATH_MISSING = 18,
		REQUIRED64BIT = 19,
		REQUIREDTHIN = 20,
		REQUIREDCBT = 21,
		SNAPSHOT_PRESENT = 22,
		VDDK_ERROR = 23,
		NOT_LICENSED = 24,

		LISTBACKUP = 51,
		LISTRESTORE = 61,

		CANNOT_DELETE_VM = 62,
		RESTORE_VMX_INCOMPATIBLE = 63,
		USER_INTERVENTION_REQUIRED = 64,
		ERR_HOST_VERSION = 65,

		GENERIC = 100
	}
}

/// <summary>
/// Inputs are BaseFolder, VmName, Disks, MinimumChainLength and RunDate; outputs are SkippedPaths,
/// ResultPath and IsPending, all filled by ResolveIncremental.
/// </summary>
public sealed class BackupJob2
{
	/// <summary>
	/// Numeric suffix written after StartModule.errno_snapNotCommit in every log line this class
	/// writes.
	/// </summary>
	private const int errno_generic = 201;

	public string BaseFolder;
	public string VmName;
	public UraniumVMware.ThinDiskInfo[] Disks;
	public List<string> SkippedPaths;
	public string ResultPath;
	public bool IsPending;
	public int MinimumChainLength;
	public DateTime RunDate;

	/// <summary>
	/// Disks starts as null and must be set before ResolveIncremental runs, or the disk loops there
	/// throw and the surrounding catches turn that into invalid folders or errors.
	/// </summary>
	public BackupJob2()
	{
		BaseFolder = string.Empty;
		VmName = string.Empty;
		Disks = null;
		SkippedPaths = new List<string>();
		ResultPath = string.Empty;
		IsPending = true;
		MinimumChainLength = 0;
		// Default is DateTime.MinValue; RunDate is used only to name the ResultPath subfolder.
		RunDate = new DateTime();
	}

	/// <summary>
	/// Returns "True" when an error stopped resolution and "False" otherwise. "False" with
	/// IsPending still true means no target was chosen, for example when no chain folder exists or
	/// the chain already reaches MinimumChainLength.
	/// </summary>
	public string ResolveIncremental()
	{
		// Declared outside the folder loop, so a folder whose journal fails to open takes the
		// timestamp of the previous folder read, or 0 if it is the first, and that value decides
		// where it sorts.
		long baseDate = default;
		string result;
		bool errorit = false;
		try
		{
			if (Directory.Exists(BaseFolder + Conversions.ToString('\\') + VmName))
			{
				long newestDate = 0L;
				List<string> directories = new List<string>();
				// A subfolder counts as a chain only if it holds a file whose name starts with
				// StartModule.writingIncremental.
				foreach (string s in Directory.GetDirectories(BaseFolder + Conversions.ToString('\\') + VmName))
				{
					DirectoryInfo directoryInfo = new DirectoryInfo(s);
					if(directoryInfo.GetFiles(StartModule.writingIncremental + "*").Length != 0)
					{
						directories.Add(s);
					}						
				}
						
				
				if (directories.Count > 0)
				{
					// Starts from the first candidate; a later folder replaces it only when its
					// timestamp is strictly greater, so ties keep the earlier one in directory
					// order.
					result = directories[0];
					foreach (string subFolder in directories)
					{
						try
						{
							BackupJournal thisvm = BackupReader.OpenBackup(subFolder, true);
							if (thisvm.GetTimestamp() > newestDate)
							{
								newestDate = thisvm.GetTimestamp();
								result = subFolder;
							}
						}
						catch (Exception ex0)
						{
							// One unreadable journal aborts the whole search: the loop stops and
							// the method returns "True" without touching ResultPath.
							ProjectData.SetProjectError(ex0);
							ConsoleFileLogger.WriteLogLine(StartModule.errno_snapNotCommit + Conversions.ToString(errno_generic) + " folder:" + subFolder);
							errorit = true;
							ProjectData.ClearProjectError();
							break;
						}
					}

					if (!errorit)
					{
						// Subfolders of the chosen chain are the individual snapshot runs; if
						// there are none, the final else branch reads change ids straight from the
						// chain folder.
						string[] bkFolders = Directory.GetDirectories(result);
						Logger.message(VmName, ServiceEvent.aCOMMSG, string.Empty);
						if (bkFolders.Length > 0)
						{
							string changingFolder;
							List<IncrementalData> snapList = new List<IncrementalData>();
							foreach (string currSnapFolder in bkFolders)
							{
								string hash = string.Empty;
								string oldhash = string.Empty;
								try
								{
									BackupJournal journal = BackupReader.OpenBackup(currSnapFolder, true);
									baseDate = journal.GetTimestamp();

									bool valid = true;
									List<Disk> folderDisks = new List<Disk>();

									hash = string.Empty;
									oldhash = string.Empty;
									foreach (UraniumVMware.ThinDiskInfo thd in Disks)
									{
										// ".thd-xml" is always appended. The suffix test below
										// compares it with ExtraFileExtension ignoring case, and
										// on a match the last four characters ("-xml") are cut,
										// leaving diskName.thd.
										changingFolder = Path.Combine(currSnapFolder, thd.diskName) + ".thd-xml";
										// Side file keyed by the disk's hash instead of its name;
										// when it and its companion .xml both exist, it takes over
										// from the name-based pair.
										var hashFileEcc = Path.Combine(currSnapFolder, thd.hash) + ".xml";
										if (changingFolder.ToUpperInvariant().EndsWith(ESXi.MultipartVirtualDisk.ExtraFileExtension.ToUpperInvariant()))
										{
											// i have already a .thd-xml
											changingFolder = changingFolder.Substring(0, changingFolder.Length - 4);
											bool presente = false;
											if (File.Exists(changingFolder) & File.Exists(changingFolder + ".xml"))
											{
												presente = true;
											}

											if (File.Exists(hashFileEcc) & File.Exists(hashFileEcc + ".xml"))
											{
												changingFolder = hashFileEcc;
												presente = true;
											}
											if (presente)
											{
												Virtualization.ESXi.BackupConfiguration bc = new Virtualization.ESXi.BackupConfiguration();
												try
												{
													// The companion .xml supplies changeId and
													// oldChangeId, the pair the chain walk below links
													// from run to run.
													bc.ReadSaveFile(changingFolder + ".xml");
													hash = bc.changeId;
                                                    oldhash = bc.oldChangeId;
												}
												catch (Exception ex1)
												{
													// A detail file that cannot be read stops reading
													// this folder's remaining disks, so its disk list
													// can be partial and the run is recorded as invalid.
													ProjectData.SetProjectError(ex1);
													valid = false;
													ProjectData.ClearProjectError();
													break;
												}
											}
											else
											{
												// this file incremental was lost!!!
												hash = StartModule.unknowChangeId;
												oldhash = StartModule.unknowChangeId;
											}

										}

										folderDisks.Add(new Disk(thd.fileName, hash, oldhash));
									}

									if (valid)
									{
										snapList.Add(new IncrementalData(baseDate, folderDisks, true, currSnapFolder));
									}
									else
									{
										snapList.Add(new IncrementalData(baseDate, folderDisks, false, currSnapFolder));
									}
								}
								catch (Exception ex2)
								{
									ProjectData.SetProjectError(ex2);
									// A folder whose journal cannot be opened still enters the
									// list, with null disks, so the chain walk marks it as a
									// break.
									snapList.Add(new IncrementalData(baseDate, null, false, currSnapFolder));
									ProjectData.ClearProjectError();
								}

							}
							// OrderBy is stable, so runs with equal dates keep their directory
							// order.
							snapList = snapList.OrderBy(a => a.backupDate).ToList();
							int counter = 0;
							IncrementalData baseRef = null;
							bool wasInvalid = false;
							List<string> ccidList = new List<string>();
							List<string> ccidOld = new List<string>();
							SkippedPaths = new List<string>();
							// The first valid run becomes the base with counter 1. Each later
							// run's oldChangeIds must match the accepted changeIds, and its
							// changeIds then become the reference. Once a break is seen, every
							// later run goes to SkippedPaths. Example: A(new x), B(old x, new y),
							// C(old z) gives base A, then B with counter 2, and C skipped.
							foreach (IncrementalData a in snapList)
							{
								if (baseRef == null)
								{
									if (a.valid)
									{
										baseRef = a;
										counter = 1;
										foreach (Disk d in a.disks)
										{
											ccidList.Add(d.changeId);
										}
										continue;
									}
									else
									{
										// An invalid run before any valid one sets wasInvalid. A
										// later valid run can still become the base with counter
										// 1, but every run after it is skipped.
										wasInvalid = true;
									}
								}
								if ((a.disks != null))
								{
									ccidOld = new List<string>();
									foreach (Disk d in a.disks)
									{
										ccidOld.Add(d.oldChangeId);
									}
									if (StringHelper.CompareLists(ccidOld, ccidList))
									{
										ccidList = new List<string>();
										foreach (Disk d in a.disks)
										{
											ccidList.Add(d.changeId);
										}
									}
									else
									{
										wasInvalid = true;
									}
								}
								else
								{
									// unknow support detail file
									wasInvalid = true;
								}

								if (wasInvalid)
								{
									SkippedPaths.Add(a.path);
								}
								else if (a.valid)
								{
									baseRef = a;
									counter += 1;
								}
								else
								{
									// A run that links correctly but is itself invalid is not
									// skipped. Its change ids have already advanced ccidList, and
									// every later run is skipped.
									wasInvalid = true;
								}
							}
							// With no usable base, change ids come from the side files in the
							// chain folder itself.
							if ((baseRef == null) | snapList.Count == 0)
							{
								try
								{
									BackupJournal diskinfo = BackupReader.OpenBackup(result, true);
									foreach (UraniumVMware.ThinDiskInfo disk in Disks)
									{
										UraniumVMware.ThinDiskInfo thd = disk;
										// With baseRef null the first test always passes.
										// Otherwise a disk with no side file in the base run gets
										// the unknown change id instead of a refresh.
										if (baseRef == null || File.Exists(Path.Combine(baseRef.path, thd.diskName) + ".thd-xml"))
										{
											var fname = Path.Combine(result, thd.fileName);
											// RefreshDiskChangeId looks in the parent folder of
											// fname, here the chain folder. It fails when no side
											// file exists or the disk's oldChangeIdDate is not
											// older than the journal timestamp, and either failure
											// aborts the job.
											if (!BackupReader.RefreshDiskChangeId(ref thd, fname, diskinfo))
											{
												ConsoleFileLogger.WriteLogLine(StartModule.errno_snapNotCommit + Conversions.ToString(errno_generic) + " folder:" + result);
												Logger.alert("We moved this folder " + result, ServiceEvent.aCOMMSG, string.Empty);
												errorit = true;
												break;
											}
										}
										else
										{
											thd.oldChangeId = StartModule.unknowChangeId;
										}
									}
									if (!errorit)
									{
										// The new run's folder lives inside the chain folder,
										// named from RunDate formatted with StartModule.shortDate;
										// clearing IsPending marks the job as resolved.
										ResultPath = Path.Combine(result, RunDate.ToString(StartModule.shortDate));
										IsPending = false;
									}
                                }
								catch (Exception ex3)
								{
									ProjectData.SetProjectError(ex3);
									ConsoleFileLogger.WriteLogLine(StartModule.errno_snapNotCommit + Conversions.ToString(errno_generic) + " folder:" + result);
									Logger.alert("We moved this folder " + result, ServiceEvent.aCOMMSG, string.Empty);
									errorit = true;
									ProjectData.ClearProjectError();
								}
							}
							else if (counter < MinimumChainLength)
							{
								// force full render
								try
								{
									// Change ids are refreshed from the last accepted run
									// (baseRef.path) rather than the chain folder. When counter is
									// at or above MinimumChainLength, no branch runs, so
									// ResultPath stays unset and IsPending stays true.
									BackupJournal diskinfo = BackupReader.OpenBackup(result, true);
									foreach (UraniumVMware.ThinDiskInfo disk in Disks)
									{
										UraniumVMware.ThinDiskInfo thd = disk;
										var changefile = Path.Combine(baseRef.path, thd.diskName) + ".thd-xml";
										// Either the name-based or the hash-based side file will
										// do; a disk with neither gets the unknown change id and
										// is not refreshed.
										var changeHash = Path.Combine(baseRef.path, thd.hash) + ".thd-xml";
										bool haveTheFile = false;
										if (!File.Exists(changefile))
										{
											if (!File.Exists(changeHash))
											{
												haveTheFile = false;
												thd.oldChangeId = StartModule.unknowChangeId;
											}
											else
											{
												haveTheFile = true;
											}
										}
										else
										{
											haveTheFile = true;
										}
										if (!haveTheFile)
										{
											thd.oldChangeId = StartModule.unknowChangeId;
											continue;
										}
										// Only the folder of fname matters to RefreshDiskChangeId,
										// so this points it at the base run.
										var fname = Path.Combine(baseRef.path, thd.fileName);
										if (BackupReader.RefreshDiskChangeId(ref thd, fname, diskinfo) == false)
										{
											ConsoleFileLogger.WriteLogLine(StartModule.errno_snapNotCommit + Conversions.ToString(errno_generic) + " folder:" + result);
											Logger.alert("We moved this folder " + result, ServiceEvent.aCOMMSG, string.Empty);
											errorit = true;
											break;
										}
									}
								}
								catch (Exception ex4)
								{
									ProjectData.SetProjectError(ex4);
									ConsoleFileLogger.WriteLogLine(StartModule.errno_snapNotCommit + Conversions.ToString(errno_generic) + " folder:" + result);
									Logger.alert("We moved this folder " + result, ServiceEvent.aCOMMSG, string.Empty);
									errorit = true;
									ProjectData.ClearProjectError();
								}

								if (!errorit)
								{
									ResultPath = Path.Combine(result, RunDate.ToString(StartModule.shortDate));
									IsPending = false;
								}
							}
						}
						else
						{
							// Without snapshot subfolders, the chain folder holds the base run
							// itself, so side files are looked up there.
							try
							{
								BackupJournal diskinfo = BackupReader.OpenBackup(result, true);
								foreach (UraniumVMware.ThinDiskInfo disk in Disks)
								{
									UraniumVMware.ThinDiskInfo thd = disk;
									string destDiskName = Path.Combine(result, thd.fileName);
									bool haveTheFile = false;
									if (!File.Exists(Path.Combine(result, thd.diskName) + ".thd-xml"))
									{
										if (!File.Exists(Path.Combine(result, thd.hash) + ".thd-xml"))
										{
											haveTheFile = false;
											thd.oldChangeId = StartModule.unknowChangeId;
										}
										else
										{
											haveTheFile = true;
											// The parent folder stays the same, so
											// RefreshDiskChangeId still searches the chain folder
											// and picks the hash-named side file on its own.
											destDiskName = Path.Combine(result, thd.hash + ".thd-xml");
										}
										
									}
									else
									{
										haveTheFile = true;
									}
									if (haveTheFile && !BackupReader.RefreshDiskChangeId(ref thd, destDiskName, diskinfo))
									{
										ConsoleFileLogger.WriteLogLine(StartModule.errno_snapNotCommit + Conversions.ToString(errno_generic) + " folder:" + result);
										Logger.alert("We moved this folder " + result, ServiceEvent.aCOMMSG, string.Empty);
										errorit = true;
										break;
									}

								}
								if (!errorit)
								{
									ResultPath = Path.Combine(result, RunDate.ToString(StartModule.shortDate));
									IsPending = false;
								}
							}
							catch (Exception ex5)
							{
								ProjectData.SetProjectError(ex5);
								ConsoleFileLogger.WriteLogLine(StartModule.errno_snapNotCommit + Conversions.ToString(errno_generic) + " folder:" + result);
								Logger.alert("We moved this folder " + result, ServiceEvent.aCOMMSG, string.Empty);
								errorit = true;
								ProjectData.ClearProjectError();
							}
						}
					}
				}
			}
		}
		catch (Exception ex6)
		{
			ProjectData.SetProjectError(ex6);
			// Any failure not handled above, such as an unreadable directory, surfaces as
			// VimException with XmlNotFound and keeps the original message.
			throw new VimException((int)AbortSettings.BackupErrorCode.XmlNotFound, ex6.Message, true);
		}
		return Conversions.ToString(errorit);
	}
}
/// <summary>
/// Writes the code and message to the console log as soon as it is constructed, whether or not it
/// is ever thrown.
/// </summary>
public sealed class UploadException : ApplicationException
{
	public int ErrorCode;

	public UploadException(int moreinfo, string msgmore) : base(msgmore)
	{
		this.ErrorCode = moreinfo;
		ConsoleFileLogger.WriteLogLine("on-only-utility-check: " + moreinfo.ToString() + " msg: " + msgmore);
	}
}
/// <summary>
/// Encrypts strings with a passphrase: text is encoded as UTF-16 (Encoding.Unicode), transformed
/// with Rijndael and exchanged as Base64.
/// </summary>
public sealed class StringCipher
{
	public StringCipher()
	{
	}

	/// <summary>
	/// dir true yields a decryptor, false an encryptor. The key is the first 16 bytes of the
	/// SHA-256 of the UTF-16 passphrase, used with RijndaelManaged's default 128-bit block, CBC
	/// mode and PKCS7 padding. The IV is a new 16-byte array left as allocated, identical on both
	/// sides, which Decrypt relies on to match Encrypt.
	/// </summary>
	private static ICryptoTransform createCC(string code, bool dir)
	{
		byte[] ccc;
		byte[] cc_iv;
		byte[] CCcc;
		SHA256Managed CCcod = new SHA256Managed();
		ccc = CCcod.ComputeHash(System.Text.Encoding.Unicode.GetBytes(code));
		CCcc = new byte[16]; cc_iv = new byte[16];
		System.Buffer.BlockCopy(ccc, 0, CCcc, 0, 16);
		if (dir)
		{
			return new RijndaelManaged().CreateDecryptor(CCcc, cc_iv);
		}
		else
		{
			return new RijndaelManaged().CreateEncryptor(CCcc, cc_iv);
		}

	}
	public static string Encrypt(string plainText, string passPhrase)
	{

		byte[] plainTextBytes = System.Text.Encoding.Unicode.GetBytes(plainText);

		using (ICryptoTransform encryptor = createCC(passPhrase, false))
		{
			// PKCS7 padding rounds the length up to the next multiple of 16: ten characters (20
			// bytes) become 32 bytes, or 44 Base64 characters, and an empty string becomes 16
			// bytes.
			byte[] cipherTextBytes = encryptor.TransformFinalBlock(plainTextBytes, 0, plainTextBytes.Length);
			return Convert.ToBase64String(cipherTextBytes);
		}
	}

	public static string Decrypt(string cipherText, string passPhrase)
	{

		// Input must be Base64 produced by Encrypt with the same passphrase; a wrong passphrase
		// usually fails on padding with a CryptographicException.
		byte[] cipherTextBytes = Convert.FromBase64String(cipherText);

		using (ICryptoTransform decryptor = createCC(passPhrase, true))
		{
			byte[] plainTextBytes = decryptor.TransformFinalBlock(cipherTextBytes, 0, cipherTextBytes.Length);
			return System.Text.Encoding.Unicode.GetString(plainTextBytes);
		}
	}
}
/// <summary>
/// Splits a reflection Type or a type name into its array, by-ref and pointer layers and rebuilds
/// types from them; the Kind constants tag each layer.
/// </summary>
internal static class TypeInfoHelper
{
	private const int KindByRef = 0;
	private const int KindArray = 1;
	private const int KindPointer = 2;

	// Returns the type of any pointers, managed references,
	// and arrays (including multidimensional arrays).
	public static Type GetRootElementType(Type t)
	{
		// Recurses through every layer, so int[][]& unwraps to int.
		if (t.IsByRef || t.IsArray || t.IsPointer)
		{
			return GetRootElementType(t.GetElementType());
		}
		else
		{
			return t;
		}
	}

	/// <summary>
	/// Removes only one by-ref or pointer layer and keeps arrays: int[]&amp; becomes int[], while
	/// int*[] stays unchanged.
	/// </summary>
	public static Type StripElementType(Type type)
	{
		if (type.HasElementType && !type.IsArray)
		{
			type = type.GetElementType();
		}
		return type;
	}

	/// <summary>
	/// Pushes the outermost layer first, so ApplyTypeModifiers pops from the root outward:
	/// int[]&amp; pushes ByRef then Array(1), and replaying them onto int gives int[] and then
	/// int[]&amp;.
	/// </summary>
	public static Stack<TypeModifier> GetTypeModifiers(Type type)
	{
		Stack<TypeModifier> result = new Stack<TypeModifier>();

		while (true)
		{
			if (type.IsArray)
			{
				result.Push(new TypeModifier { Kind = KindArray, Rank = type.GetArrayRank() });
			}
			else if (type.IsByRef)
			{
				result.Push(new TypeModifier { Kind = KindByRef });
			}
			else if (type.IsPointer)
			{
				result.Push(new TypeModifier { Kind = KindPointer });
			}
			else
			{
				break;
			}
			type = type.GetElementType();
		}

		return result;
	}

	/// <summary>
	/// Uses the same stack order but reads from the end of a name: "int[,]&amp;" pushes ByRef, then
	/// Array with rank 2, and the remaining "int" is not returned.
	/// </summary>
	public static Stack<TypeModifier> ParseTypeModifiers(string typeName)
	{
		string work = typeName;
		int index;
		Stack<TypeModifier> result = new Stack<TypeModifier>();
		while (true)
		{
			if (work.EndsWith("&", StringComparison.Ordinal))
			{
				result.Push(new TypeModifier() { Kind = KindByRef });
				work = work.Substring(0, work.Length - 1);
			}
			else if (work.EndsWith("*", StringComparison.Ordinal))
			{
				result.Push(new TypeModifier() { Kind = KindPointer });
				work = work.Substring(0, work.Length - 1);
			}
			else if (work.EndsWith("[]", StringComparison.Ordinal))
			{
				result.Push(new TypeModifier() { Kind = KindArray, Rank = 1 });
				work = work.Substring(0, work.Length - 2);
			}
			else if (work.EndsWith("]", StringComparison.Ordinal))
			{
				int rank = 1;
				int startIndex = -1;
				// Inside brackets only commas are allowed, each adding one to the rank; any other
				// character, such as a generic argument list or "[*]", throws
				// InvalidOperationException.
				for (index = work.Length - 2; index >= 0; index--)
				{
					switch (work[index])
					{
						case ',':
							rank += 1;
							break;
						case '[':
							startIndex = index;
							index = -1;
							break;
						default:
							throw new InvalidOperationException();
					}
				}
				// A "]" with no matching "[" also throws.
				if (startIndex < 0)
				{
					throw new InvalidOperationException();
				}
				work = work.Substring(0, startIndex);

				result.Push(new TypeModifier() { Kind = KindArray, Rank = rank });
			}
			else
			{
				break;
			}
		}

		return result;
	}

	/// <summary>
	/// Consumes the stack, which is empty after the call.
	/// </summary>
	public static Type ApplyTypeModifiers(Type type, Stack<TypeModifier> modifiers)
	{
		Type result = type;


		while (modifiers.Count > 0)
		{
			TypeModifier modifier = modifiers.Pop();
			switch (modifier.Kind)
			{
				case KindArray:
					switch (modifier.Rank)
					{
						// Rank 1 needs MakeArrayType() to get the vector type int[];
						// MakeArrayType(1) would give the distinct multidimensional type int[*].
						case 1:
							result = result.MakeArrayType();
							break;
						default:
							result = result.MakeArrayType(modifier.Rank);
							break;
					}
					break;
				case KindByRef:
					result = result.MakeByRefType();
					break;
				case KindPointer:
					result = result.MakePointerType();
					break;
			}
		}

		return result;
	}
}
/// <summary>
/// LogDebug has an empty body, and Conditional("DEBUG") drops calls to it from builds without
/// DEBUG, so it does nothing in any build.
/// </summary>
internal sealed class DebugTrace
{
	public DebugTrace()
	{
	}

	[Conditional("DEBUG")]
	public static void LogDebug(string msg)
	{
	}
}
internal static class BitMasks
{
	/// <summary>
	/// Keeps only the top 8 bits: 0x12345678 becomes 0x12000000, and a negative input keeps its
	/// sign bit.
	/// </summary>
	public static int MaskHighByte(int n)
	{
		return (n & ~0x00ffffff);
	}
}
/// <summary>
/// Finds and loads a backup folder's journal, and pulls a disk's last change id from its side file.
/// </summary>
public sealed class BackupReader
{
	public BackupReader()
	{
	}
	/// <summary>
	/// multiException chooses the wrapper for a missing or ambiguous journal: a plain Exception
	/// when true, a VimException with XmlNotFound when false. Either way the outer handler logs the
	/// folder and rethrows; ResolveIncremental passes true.
	/// </summary>
	public static BackupJournal OpenBackup(string wFolder, bool multiException)
	{
		try
		{
			BackupJournal result = null;

			string[] thdFiles;
			try
			{
				// the journal only: a disk's <hash>.xml, .thd.xml and .xml.xml files can stand beside it
				thdFiles = Directory.GetFiles(wFolder, "*.xml").Where(f => !System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(f), "(^[0-9a-f]{32}|\\.thd|\\.xml)\\.xml$")).ToArray();

				// The regex matches the file name only and is case-sensitive. Exactly one .xml
				// file must remain; with none or several, the bare Exception thrown here carries
				// only the default message.
				if (thdFiles.Length != 1)
				{
					throw new Exception();
				}
			}
			catch (Exception ex)
			{
				if (multiException)
				{
					throw new Exception(ex.Message);
				}
				else
				{
					throw new VimException((int)AbortSettings.BackupErrorCode.XmlNotFound, ex.Message, true);
				}
			}

			// Errors from Load pass unwrapped through the outer handler, which logs and rethrows
			// them.
			result = new BackupJournal();
			result.Load(thdFiles[0]);
			return result;
		}
		catch (Exception ex0)
		{
			Logger.error("refChange error in folder:" + wFolder + "\nparamout:" + ex0.Message, ServiceEvent.aCOMMSG, string.Empty);
			throw;
		}
	}

	/// <summary>
	/// Prefers the hash-named side file over the name-based one, both in the folder of
	/// backupFullFileName; that file's own name does not matter. It sets oldChangeId from the side
	/// file's changeId and returns true only when the file exists and oldChangeIdDate is earlier
	/// than the journal timestamp. Otherwise it changes nothing and returns false.
	/// </summary>
	public static bool RefreshDiskChangeId(ref UraniumVMware.ThinDiskInfo thdInfo, string backupFullFileName, BackupJournal diskInfo)
	{
		string incrementalBackupFile = Path.Combine(Directory.GetParent(backupFullFileName).FullName,
			thdInfo.diskName) +
			ESXi.MultipartVirtualDisk.ExtraFileExtension;
		string incrementalBackupFile2 = Path.Combine(Directory.GetParent(backupFullFileName).FullName,
			thdInfo.hash) +
			ESXi.MultipartVirtualDisk.ExtraFileExtension;
		if (File.Exists(incrementalBackupFile2))
		{
			incrementalBackupFile = incrementalBackupFile2;
		}
		if (File.Exists(incrementalBackupFile) && thdInfo.oldChangeIdDate < diskInfo.GetTimestamp())
		{
			Virtualization.ESXi.BackupConfiguration detail = new ESXi.BackupConfiguration();
			detail.ReadSaveFile(incrementalBackupFile);
			thdInfo.oldChangeId = detail.changeId;
			return true;
		}
		return false;
	}
}
public sealed class Hashing
{
	public Hashing()
	{
	}

	/// <summary>
	/// Hashes the UTF-8 bytes of the string itself, not a file's contents. BitConverter yields
	/// uppercase byte pairs joined by dashes, so removing the dashes leaves 32 uppercase hex
	/// characters.
	/// </summary>
	public static string ComputeMd5Hex(string path)
	{
		UTF8Encoding encoding;
		byte[] result;
		MD5CryptoServiceProvider hash = new MD5CryptoServiceProvider();

		encoding = new UTF8Encoding();
		result = hash.ComputeHash(encoding.GetBytes(path));
		string newMd5 = BitConverter.ToString(result);
		newMd5 = Strings.Replace(newMd5, "-", string.Empty, 1, -1, Microsoft.VisualBasic.CompareMethod.Binary);
		return newMd5;

	}
}
