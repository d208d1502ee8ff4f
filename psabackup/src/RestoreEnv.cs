using System;

namespace psabackup
{
	/// <summary>
	/// The restore side's environment and dump object, named by the restore hooks of
	/// Interfaces.cs. No member of them is used; the restore engine is not part of this library.
	/// </summary>
	public class RestoreEnv : CommonEnv
	{
	}

	public class ObjectDesc
	{
	}

	/// <summary>
	/// A failure inside the library, such as a network connection that cannot be opened.
	/// </summary>
	[Serializable]
	public class InternalErrorException : Exception
	{
		public InternalErrorException(string message) : base(message)
		{
		}
	}
}
