// Stand-in for the host's outside library Sage.Diagnostics: argument checks and error tracing.
using System;
using System.Diagnostics;

namespace Sage.Diagnostics
{
	public static class ArgumentValidator
	{
		public static void ValidateNonEmptyString(string value, string name, string source)
		{
			if (string.IsNullOrEmpty(value))
				throw new ArgumentException(string.Format("{0}: {1} must not be empty.", source, name), name);
		}

		public static void ValidateNonNullReference(object value, string name, string source)
		{
			if (value == null)
				throw new ArgumentNullException(name, string.Format("{0}: {1} must not be null.", source, name));
		}

		public static void ValidateMinIntegerValue(int value, string name, string source, int min)
		{
			if (value < min)
				throw new ArgumentOutOfRangeException(name, value, string.Format("{0}: {1} must be at least {2}.", source, name, min));
		}
	}

	public static class ErrorTrace
	{
		public static void WriteLine(object source, string message)
		{
			Trace.WriteLine(string.Format("{0}: {1}", source, message));
		}
	}
}
