using System;
using System.Runtime.ExceptionServices;

namespace LannoRex.Connectors.CourseImport;

/// <summary>
/// One attempt, as several running in parallel hand theirs over: what
/// came back, with whatever it was said to go wrong with. Exactly one of
/// the two is meaningful – <see cref="Error"/> null beside the value
/// otherwise.
/// </summary>
public readonly struct DownloadOutcome<T>
{
	public readonly T Value;
	public readonly Exception Error;

	public DownloadOutcome(T value, Exception error)
	{
		// Nothing here checks that only one of value and error is set.
		Value = value;
		Error = error;
	}

	/// <summary>Throws the error this attempt ended with; returns when there was none.</summary>
	public void Rethrow()
	{
		if (Error != null)
			ExceptionDispatchInfo.Capture (Error).Throw ();
	}
}
