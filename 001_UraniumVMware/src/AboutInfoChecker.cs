/*
 * Decides whether a virtual machine hardware version can run on a host described by an SDK
 * AboutInfo, and throws a ConfigException when it cannot. ValidateAboutInfo reduces the hardware
 * version to its number and first asks ValidateVersion, which looks the host build up in fifteen
 * static int arrays. For hardware versions 7 to 21, that lookup requires the build to sit in a run
 * of groups ending at the last one. When the build is in no group, or the hardware version has no
 * case there, control falls to RequireMinimumVersion. That method compares the dotted product
 * version against a minimum for each hardware version. Both checks log failures and rethrow them
 * through ThrowCompatibilityError, and ValueMatcher supplies the equality predicate for the array
 * searches.
 */
using CommonLogic.Components;
using CommonLogic.Const;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;

/// <summary>
/// Every member is static and the only state is the build tables filled once by the static
/// constructor, so callers never create an instance.
/// </summary>
public sealed class AboutInfoChecker
{
	/// <summary>
	/// Each group holds an int[] stored as object and cast back on every use. The groups are never
	/// changed after the static constructor, and ValidateVersion treats them as an ordered sequence
	/// in which higher hardware versions accept only later groups.
	/// </summary>
	private static object buildGroup1;
	private static object buildGroup2;
	private static object buildGroup3;
	private static object buildGroup4;
	private static object buildGroup5;
	private static object buildGroup6;
	private static object buildGroup7;
	private static object buildGroup8;
	private static object buildGroup9;
	private static object buildGroup10;
	private static object buildGroup11;
	private static object buildGroup12;
	private static object buildGroup13;
	private static object buildGroup14;
	private static object buildGroup15;

	/// <summary>
	/// Runs once before any member is first used, so the tables are filled before ValidateVersion
	/// reads them. The arrays are unsorted and searched linearly, so order inside a group does not
	/// matter, and a repeated value such as 381591 in the first group is harmless.
	/// </summary>
	static AboutInfoChecker()
	{
		AboutInfoChecker.buildGroup1 = new int[]
		{
			2168595, 1682698, 1363503, 1198252, 1050704, 988178, 874690, 721871, 702113, 659051,
			582267, 800380, 502767, 433742, 381591, 381591, 351620, 351621, 320381, 320092,
			260247, 2167889, 1335992, 1070634, 989856, 787047, 721907, 702116, 660575, 523315,
			480973, 403554, 403553, 360236, 332073, 294855, 261974, 256968, 244038, 236512,
			219382, 208167, 193498, 175625, 171294, 164009
		};
		AboutInfoChecker.buildGroup2 = new int[]
		{
			3982828, 3086167, 2509828, 2312428, 2000308, 1918656, 1851670, 1489271, 1311175, 1254542,
			1117897, 1024429, 914586, 821926, 768111, 721882, 702118, 653509, 623860, 515841,
			504890, 474610, 469512
		};
		AboutInfoChecker.buildGroup3 = new int[]
		{
			3872664, 3070626, 2583090, 2323236, 2191751, 2000251, 1900470, 1743533, 1612806, 1483097,
			1312873, 1157734, 1117900, 1065491, 1021289, 914609, 838463, 799733
		};
		AboutInfoChecker.buildGroup4 = new int[]
		{
			9919047, 9313066, 8934887, 7967571, 7618464, 6480324, 5230635, 4722766, 4345813, 4179633,
			3568722, 3343343, 3248547, 3116895, 3029944, 2718055, 2638301, 2456374, 2403361, 2302651,
			2143827, 2068190, 1892794, 1881737, 1746018, 1746974, 1623387, 1474528, 1331820
		};
		AboutInfoChecker.buildGroup5 = new int[]
		{
			15517548, 15169789, 14513180, 15018929, 13635687, 13003896, 10719132, 10474991, 9919195, 9313334,
			9239799, 8934903, 7967664, 7504637, 6921384, 6765062, 5572656, 5251623, 5251621, 5224934,
			5050593, 4600944, 4510822, 4192238, 3825889, 3620759, 3568940, 3380124, 3247720, 3073146,
			3029758, 2809209, 2715440, 2615704, 2494585
		};
		AboutInfoChecker.buildGroup6 = new int[]
		{
			19588618, 19092475, 18678235, 18071574, 17477841, 17167537, 17097218, 16901156, 16576891, 16389870,
			16207673, 15256549, 15177306, 14990892, 14874964, 14320405, 13932383, 13635690, 13004031, 11925212,
			10884925, 10719125, 10390116, 10175896, 9298722, 8935087, 8294253, 7967591, 7388607, 6765664,
			5969303, 5310538, 5224529, 5146846, 4887370, 4564106
		};
		AboutInfoChecker.buildGroup7 = new int[]
		{
			13004448, 11675023, 10764712, 10302608, 10176752, 9484548, 9214924, 8941472, 8169922
		};
		AboutInfoChecker.buildGroup8 = new int[]
		{
			19195723, 18828794, 17700523, 17499825, 17167734, 17098360, 16773714, 16713306, 16316930, 16075168,
			15820472, 15160138, 15018017, 14320388, 13981272, 13644319, 13473784, 13006603
		};
		AboutInfoChecker.buildGroup9 = new int[]
		{
			16324942, 15843807
		};
		AboutInfoChecker.buildGroup10 = new int[]
		{
			19324898, 17551050, 17325551, 17325020, 17168206, 17119627, 16850804
		};
		AboutInfoChecker.buildGroup11 = new int[]
		{
			19290878, 18538813, 18426014, 17867351, 17630552
		};
		AboutInfoChecker.buildGroup12 = new int[]
		{
			19482537, 19193900, 18905247, 18825058, 18644231
		};
		AboutInfoChecker.buildGroup13 = new int[]
		{
			20513097, 20519528, 20842819, 21203435, 21493926, 20920323, 21216066, 21457384
		};
		AboutInfoChecker.buildGroup14 = new int[]
		{
			21495797, 21813344, 21560480, 21815093, 21860503, 22088981, 22368047
		};
		AboutInfoChecker.buildGroup15 = new int[]
		{
			22088125, 22380479, 22385739, 22617221
		};
	}

	/// <summary>
	/// Entry point for the check. aboutInfo.build must be numeric text, because
	/// Conversions.ToInteger throws on anything else and nothing here catches it. Two fixed
	/// substrings are removed from hardwareVersion so that only the number is left for
	/// Convert.ToInt32 in the checks.
	/// </summary>
	public static void ValidateAboutInfo(string hardwareVersion, VimApi_60.AboutInfo aboutInfo)
	{
		int build = Conversions.ToInteger(aboutInfo.build);
		string versionNumber = hardwareVersion.Replace(StringTable.ni(-651280616), string.Empty).Replace(StringTable.ni(-651288330), string.Empty);
		// Passing the build through int and back normalises it, for example "007" becomes "7",
		// before the table lookup. A false result means the build is unlisted or the hardware
		// version has no table rule, so the product version decides instead. A true result ends
		// validation without reading aboutInfo.version.
		if (!AboutInfoChecker.ValidateVersion(versionNumber, Conversions.ToString(build)))
		{
			AboutInfoChecker.RequireMinimumVersion(versionNumber, aboutInfo.version);
		}
	}

	/// <summary>
	/// Returns true when value occurs in any array of lists, checking the arrays in list order and
	/// stopping at the first hit; an empty list returns false. Array.Find returns default(int),
	/// which is 0, both for a miss and for a match on 0, so a value of 0 is never reported as
	/// present.
	/// </summary>
	public static bool ContainsAnyValue(int value, List<int[]> lists)
	{
		List<int[]>.Enumerator enumerator = lists.GetEnumerator();
		// One matcher is shared by all the arrays; its ExpectedValue is what the Matches predicate
		// compares each element with.
		AboutInfoChecker.ValueMatcher matcher = new AboutInfoChecker.ValueMatcher();
		while (enumerator.MoveNext())
		{
			int[] current = enumerator.Current;
			matcher.ExpectedValue = value;
			if (Array.Find<int>(current, new Predicate<int>(matcher.Matches)) != 0)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns false when the build is in none of the fifteen groups, or when hardwareVersion is
	/// outside 7 to 21, which leaves the decision to RequireMinimumVersion. Returns true when the
	/// build is in the groups allowed for that hardware version. Throws a ConfigException when the
	/// build is known but not allowed for the hardware version, or when any conversion fails.
	/// </summary>
	public static bool ValidateVersion(string hardwareVersion, string build)
	{
		try
		{
			// The usual caller passes an already normalised numeric string, so this conversion
			// fails only on direct calls with other text, and the catch then raises NotCompatible.
			int buildNumber = Conversions.ToInteger(build);
			List<int[]> list = new List<int[]>();
			list.Add((int[])AboutInfoChecker.buildGroup1);
			list.Add((int[])AboutInfoChecker.buildGroup2);
			list.Add((int[])AboutInfoChecker.buildGroup3);
			list.Add((int[])AboutInfoChecker.buildGroup4);
			list.Add((int[])AboutInfoChecker.buildGroup5);
			list.Add((int[])AboutInfoChecker.buildGroup6);
			list.Add((int[])AboutInfoChecker.buildGroup7);
			list.Add((int[])AboutInfoChecker.buildGroup8);
			list.Add((int[])AboutInfoChecker.buildGroup9);
			list.Add((int[])AboutInfoChecker.buildGroup10);
			list.Add((int[])AboutInfoChecker.buildGroup11);
			list.Add((int[])AboutInfoChecker.buildGroup12);
			list.Add((int[])AboutInfoChecker.buildGroup13);
			list.Add((int[])AboutInfoChecker.buildGroup14);
			list.Add((int[])AboutInfoChecker.buildGroup15);
			// This first pass only asks whether the build is known at all. An unknown build is not
			// an error here, so a host whose build is absent from the tables still gets the
			// version-based check.
			if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
			{
				return false;
			}
			// Each case keeps a run of groups ending at group 15, starting later as the hardware
			// version rises. For example, 7 accepts groups 1 to 15, 8 starts at group 2, and 21
			// accepts only group 15. A build found only in group 4 passes for hardware version 10
			// but throws for 11. Non-numeric text makes Convert.ToInt32 throw, which the catch
			// turns into NotCompatible.
			switch (Convert.ToInt32(hardwareVersion))
			{
			// Case 7 holds the same fifteen groups as the first pass, so any build that reaches it
			// passes.
			case 7:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup1);
				list.Add((int[])AboutInfoChecker.buildGroup2);
				list.Add((int[])AboutInfoChecker.buildGroup3);
				list.Add((int[])AboutInfoChecker.buildGroup4);
				list.Add((int[])AboutInfoChecker.buildGroup5);
				list.Add((int[])AboutInfoChecker.buildGroup6);
				list.Add((int[])AboutInfoChecker.buildGroup7);
				list.Add((int[])AboutInfoChecker.buildGroup8);
				list.Add((int[])AboutInfoChecker.buildGroup9);
				list.Add((int[])AboutInfoChecker.buildGroup10);
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288340));
				}
				break;
			// Group 1 is dropped, so a build listed only there passes for 7 and throws for 8.
			case 8:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup2);
				list.Add((int[])AboutInfoChecker.buildGroup3);
				list.Add((int[])AboutInfoChecker.buildGroup4);
				list.Add((int[])AboutInfoChecker.buildGroup5);
				list.Add((int[])AboutInfoChecker.buildGroup6);
				list.Add((int[])AboutInfoChecker.buildGroup7);
				list.Add((int[])AboutInfoChecker.buildGroup8);
				list.Add((int[])AboutInfoChecker.buildGroup9);
				list.Add((int[])AboutInfoChecker.buildGroup10);
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288351));
				}
				break;
			case 9:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup3);
				list.Add((int[])AboutInfoChecker.buildGroup4);
				list.Add((int[])AboutInfoChecker.buildGroup5);
				list.Add((int[])AboutInfoChecker.buildGroup6);
				list.Add((int[])AboutInfoChecker.buildGroup7);
				list.Add((int[])AboutInfoChecker.buildGroup8);
				list.Add((int[])AboutInfoChecker.buildGroup9);
				list.Add((int[])AboutInfoChecker.buildGroup10);
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288366));
				}
				break;
			case 10:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup4);
				list.Add((int[])AboutInfoChecker.buildGroup5);
				list.Add((int[])AboutInfoChecker.buildGroup6);
				list.Add((int[])AboutInfoChecker.buildGroup7);
				list.Add((int[])AboutInfoChecker.buildGroup8);
				list.Add((int[])AboutInfoChecker.buildGroup9);
				list.Add((int[])AboutInfoChecker.buildGroup10);
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288379));
				}
				break;
			case 11:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup5);
				list.Add((int[])AboutInfoChecker.buildGroup6);
				list.Add((int[])AboutInfoChecker.buildGroup7);
				list.Add((int[])AboutInfoChecker.buildGroup8);
				list.Add((int[])AboutInfoChecker.buildGroup9);
				list.Add((int[])AboutInfoChecker.buildGroup10);
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288396));
				}
				break;
			// Same groups as case 11, so hardware versions 11 and 12 accept exactly the same
			// builds.
			case 12:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup5);
				list.Add((int[])AboutInfoChecker.buildGroup6);
				list.Add((int[])AboutInfoChecker.buildGroup7);
				list.Add((int[])AboutInfoChecker.buildGroup8);
				list.Add((int[])AboutInfoChecker.buildGroup9);
				list.Add((int[])AboutInfoChecker.buildGroup10);
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288396));
				}
				break;
			case 13:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup6);
				list.Add((int[])AboutInfoChecker.buildGroup7);
				list.Add((int[])AboutInfoChecker.buildGroup8);
				list.Add((int[])AboutInfoChecker.buildGroup9);
				list.Add((int[])AboutInfoChecker.buildGroup10);
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288407));
				}
				break;
			case 14:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup7);
				list.Add((int[])AboutInfoChecker.buildGroup8);
				list.Add((int[])AboutInfoChecker.buildGroup9);
				list.Add((int[])AboutInfoChecker.buildGroup10);
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288424));
				}
				break;
			case 15:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup8);
				list.Add((int[])AboutInfoChecker.buildGroup9);
				list.Add((int[])AboutInfoChecker.buildGroup10);
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288437));
				}
				break;
			// Same groups as case 15, so 15 and 16 accept exactly the same builds.
			case 16:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup8);
				list.Add((int[])AboutInfoChecker.buildGroup9);
				list.Add((int[])AboutInfoChecker.buildGroup10);
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288437));
				}
				break;
			case 17:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup9);
				list.Add((int[])AboutInfoChecker.buildGroup10);
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288456));
				}
				break;
			case 18:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup10);
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288467));
				}
				break;
			case 19:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup11);
				list.Add((int[])AboutInfoChecker.buildGroup12);
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288484));
				}
				break;
			// Group 12 is skipped as well as the earlier ones, so a build listed only in group 12
			// passes for 19 but throws for 20.
			case 20:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup13);
				list.Add((int[])AboutInfoChecker.buildGroup14);
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288497));
				}
				break;
			// Only the last group is accepted, so any build from groups 1 to 14 throws for
			// hardware version 21.
			case 21:
				list = new List<int[]>();
				list.Add((int[])AboutInfoChecker.buildGroup15);
				if (!AboutInfoChecker.ContainsAnyValue(buildNumber, list))
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, StringTable.ni(-651288512));
				}
				break;
			// Hardware versions with no case here, including 4, which RequireMinimumVersion does
			// handle, return false so that the product version decides.
			default:
				return false;
			}
		}
		catch (Exception ex)
		{
			// Every exception from the try lands here, including the ConfigException thrown by
			// ThrowCompatibilityError in a case above. It is logged as an alert and as an error,
			// then replaced by a new NotCompatible error whose detail is the build number rather
			// than the text chosen for that case.
			ProjectData.SetProjectError(ex);
			Logger.alert(StringTable.ni(-651288525) + hardwareVersion + StringTable.ni(-651287587) + build + StringTable.ni(-651287606) + ex.Message, ServiceEvent.None, string.Empty);
			Logger.error(ex, ServiceEvent.None, string.Empty);
			// ThrowCompatibilityError always throws, so execution never continues past this call
			// and nothing after an exception can return true.
			AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, build);
			ProjectData.ClearProjectError();
		}
		// Reached only when the build is in the groups allowed for the hardware version.
		return true;
	}

	/// <summary>
	/// Fallback check against the dotted product version string. Most cases read only the major
	/// number; 9, 10 and 13 to 16 also read the minor, and 18, 19 and 21 read the patch. Returns
	/// normally when the minimum is met and throws a ConfigException otherwise.
	/// </summary>
	public static void RequireMinimumVersion(string hardwareVersion, string version)
	{
		try
		{
			// Split keeps empty parts, so "6..5" yields an empty minor that Convert.ToInt32
			// rejects. That error, like a null version failing on Split, goes to the catch.
			string[] array = version.Split(new char[]
			{
				'.'
			});
			switch (Convert.ToInt32(hardwareVersion))
			{
			// Only a major version below 3 fails. Hardware version 4 has no case in
			// ValidateVersion, so it is judged only here.
			case 4:
				if (Convert.ToInt32(array[0]) < 3)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			case 7:
				if (Convert.ToInt32(array[0]) < 4)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			case 8:
				if (Convert.ToInt32(array[0]) < 5)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			case 9:
				// A major of 5 needs a minor of at least 1, so "5.0.0" throws and "5.1.0" passes.
				// The non-short-circuit & evaluates array[1] even when the major is above 5, so
				// the version needs at least two parts; a one-part version ends in the catch.
				if (Convert.ToInt32(array[0]) < 5)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				else if (Convert.ToInt32(array[0]) == 5 & Convert.ToInt32(array[1]) < 1)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			// A major of 5 needs a minor of at least 5, so "5.1" throws and "5.5" passes; majors
			// of 6 and above pass.
			case 10:
				if (Convert.ToInt32(array[0]) < 5)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				else if (Convert.ToInt32(array[0]) == 5 & Convert.ToInt32(array[1]) < 5)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			// Hardware versions 11 and 12 share the same rule: any major of 6 or more passes,
			// whatever the minor.
			case 11:
				if (Convert.ToInt32(array[0]) < 6)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			case 12:
				if (Convert.ToInt32(array[0]) < 6)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			// A major of 6 needs a minor of at least 5, so "6.0" throws and "6.5" passes.
			case 13:
				if (Convert.ToInt32(array[0]) < 6)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				else if (Convert.ToInt32(array[0]) == 6 & Convert.ToInt32(array[1]) < 5)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			// Cases 14 to 16 share the same rule: "6.5" throws, while "6.7" or any major of 7 and
			// above passes.
			case 14:
				if (Convert.ToInt32(array[0]) < 6)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				else if (Convert.ToInt32(array[0]) == 6 & Convert.ToInt32(array[1]) < 7)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			case 15:
				if (Convert.ToInt32(array[0]) < 6)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				else if (Convert.ToInt32(array[0]) == 6 & Convert.ToInt32(array[1]) < 7)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			case 16:
				if (Convert.ToInt32(array[0]) < 6)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				else if (Convert.ToInt32(array[0]) == 6 & Convert.ToInt32(array[1]) < 7)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			// Any major of 7 or more passes without reading the minor.
			case 17:
				if (Convert.ToInt32(array[0]) < 7)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			// Any 7.x passes except exactly 7.0.0, so "7.0.1" passes. Because & evaluates all
			// three operands, a version with fewer than three parts and a major of 7 or more
			// raises an index error, which the catch reports as NotCompatible.
			case 18:
				if (Convert.ToInt32(array[0]) < 7)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				else if (Convert.ToInt32(array[0]) == 7 & Convert.ToInt32(array[1]) == 0 & Convert.ToInt32(array[2]) == 0)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			// 7.0 needs a patch of at least 2: "7.0.1" throws, while "7.0.2" and "7.1.0" pass.
			case 19:
				if (Convert.ToInt32(array[0]) < 7)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				else if (Convert.ToInt32(array[0]) == 7 & Convert.ToInt32(array[1]) == 0 & Convert.ToInt32(array[2]) < 2)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			// Only the major is read, and it must be 8 or more.
			case 20:
				if (Convert.ToInt32(array[0]) < 8)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			// 8.0 needs a patch of at least 2: "8.0.1" throws, "8.0.2" passes, and majors below 8
			// always throw.
			case 21:
				if (Convert.ToInt32(array[0]) < 8)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				else if (Convert.ToInt32(array[0]) == 8 & Convert.ToInt32(array[1]) == 0 & Convert.ToInt32(array[2]) < 2)
				{
					AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
				}
				break;
			// Hardware versions with no rule here, such as 5, 6 or anything above 21, raise
			// CompatibilityUnknown. Because this throw is inside the try, the catch below logs it
			// and raises NotCompatible in its place, so callers see that kind.
			default:
				AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.CompatibilityUnknown, hardwareVersion, version);
				break;
			}
		}
		catch (Exception ex)
		{
			// Catches format and index errors from malformed version or hardwareVersion strings,
			// as well as the ConfigException from the cases above. It logs them and always
			// rethrows as NotCompatible, with the full version string as the detail.
			ProjectData.SetProjectError(ex);
			Logger.alert(StringTable.ni(-651287615) + ex.Message, ServiceEvent.None, string.Empty);
			Logger.error(ex, ServiceEvent.None, string.Empty);
			AboutInfoChecker.ThrowCompatibilityError(ConfigException.Reason.NotCompatible, hardwareVersion, version);
			ProjectData.ClearProjectError();
		}
	}

	/// <summary>
	/// Never returns. The message is hardwareVersion, then a fixed separator from StringTable, then
	/// detail. Callers rely on the throw, since none of them return or break after calling it.
	/// </summary>
	public static void ThrowCompatibilityError(ConfigException.Reason kind, string hardwareVersion, string detail)
	{
		throw new ConfigException(kind, hardwareVersion + StringTable.ni(-651287687) + detail);
	}

	internal sealed class ValueMatcher
	{
		/// <summary>
		/// Set before each array is searched; it is a public field so ContainsAnyValue can update
		/// it between arrays.
		/// </summary>
		public int ExpectedValue;

		/// <summary>
		/// Serves as the Predicate&lt;int&gt; for Array.Find and matches by exact integer equality.
		/// </summary>
		public bool Matches(int candidate)
		{
			return candidate == this.ExpectedValue;
		}
	}
}
