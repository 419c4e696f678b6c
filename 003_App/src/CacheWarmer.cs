/// <summary>
/// Performs one pass that stores each pending entry's value under its binding; Start builds the
/// task from options and context, then runs it.
/// </summary>
internal sealed class CacheWarmer : CacheTask
{
	private CacheWarmer(IOptionSet options, XmlReaderContext context)
		: base(options, context)
	{
	}

	/// <summary>
	/// The constructor is private, so this is the only way to create and run the task.
	/// </summary>
	internal static void Start(IOptionSet options, XmlReaderContext context)
	{
		CacheWarmer warmer = new CacheWarmer(options, context);
		warmer.Run();
	}

	private void Run()
	{
		PendingEntries pending = zjt().__nb1d4b5d83bebca36dc446752();
		foreach (System.Collections.Generic.KeyValuePair<PropertyBinding, string> item in pending.uni())
		{
			zjw(item.Key, item.Value);
		}
	}
}
