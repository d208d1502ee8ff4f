namespace EvmeZo
{
	/// <summary>
	/// The small-business edition's agent: the stamp of its dump format and its platform id.
	/// </summary>
	public interface IEvmeZo
	{
		ForeignMigratorCore.DumpDescription InitializeDump(ForeignMigratorCore.DumpDescription dumpDesc);

		string PlatformID { get; }
	}
}
