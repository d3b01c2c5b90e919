/*
 * Turns fixed-size, zero-padded byte or char buffers into trimmed strings, and builds
 * "Type.Method" labels from the call stack for trace output. The two debug-break methods use
 * CallerMethodName as their trace category, so the label names whoever called them. Because they
 * are conditional on DEBUG, calls to them are dropped from release builds.
 */
#region Using Directives

using System;
using System.Text;
using System.Diagnostics;
using System.Reflection;

#endregion

namespace Mivotor.Chromeleon.DDK.IC.Common
{
	public static class Helper
	{

		/// <summary>
		/// Keeps text up to the first zero byte, or the whole array if there is none, then decodes
		/// it as ASCII and trims whitespace. For example, {'A','B',' ',0,'X'} gives "AB". Null or
		/// empty input gives an empty string.
		/// </summary>
		public static string GetTextTrimmedZeroTerminated(byte[] bytes)
		{
			if (bytes == null || bytes.Length == 0)
			{
				return string.Empty;
			}

			// search zero terminator
			int size = bytes.Length;
			for (int index = 0; index < bytes.Length; index++)
			{
				if (0 == bytes[index])
				{
					size = index;
					break;
				}
			}

			return Encoding.ASCII.GetString(bytes, 0, size).Trim();
		}

		/// <summary>
		/// Same rule for chars: everything from the first '\0' on is dropped.
		/// </summary>
		public static string GetTextTrimmedZeroTerminated(char[] chars)
		{
			if (chars == null || chars.Length == 0)
			{
				return string.Empty;
			}

			// search zero terminator
			int size = chars.Length;
			for (int index = 0; index < chars.Length; index++)
			{
				if (0 == chars[index])
				{
					size = index;
					break;
				}
			}

			return new string(chars, 0, size).Trim();
		}

		public static string MethodName
		{
			// Frame 1 is the method that read this property; CallerMethodName goes one frame
			// further up, to that method's caller.
			[DebuggerStepThrough]
			get { return GetMethodName(new StackFrame(1).GetMethod()); }
		}

		public static string CallerMethodName
		{
			[DebuggerStepThrough]
			get { return GetMethodName(new StackFrame(2).GetMethod()); }
		}

		[DebuggerStepThrough]
		public static string GetMethodName(MethodBase method)
		{
			// Null yields an empty string; a method with no declaring type yields just its own
			// name.
			if (method == null) return String.Empty;
			string typeName = method.DeclaringType == null ? String.Empty : method.DeclaringType.Name;
			return (typeName == String.Empty ? method.Name : typeName + "." + method.Name);
		}

		[Conditional("DEBUG")]
		[DebuggerStepThrough]
		public static void DebuggerBreak(string text = null)
		{
			System.Diagnostics.Trace.WriteLine("DEBUG DebuggerBreak" + (String.IsNullOrEmpty(text) ? String.Empty : " - " + text), CallerMethodName);

			// With no debugger attached, Launch asks for one to be attached instead of breaking.
			if (System.Diagnostics.Debugger.IsAttached)
			{
				System.Diagnostics.Debugger.Break();
			}
			else
			{
				System.Diagnostics.Debugger.Launch();
			}
		}

		[Conditional("DEBUG")]
		[DebuggerStepThrough]
		public static void DebuggerBreakIfIsAttached(string text = null)
		{
			System.Diagnostics.Trace.WriteLine("DEBUG DebuggerBreakIfIsAttached" + (String.IsNullOrEmpty(text) ? String.Empty : " - " + text), CallerMethodName);

			//to help contiguous debugging on dispatcher thread; without it Debugger.Launch prevents others (further) launches  
			if (System.Diagnostics.Debugger.IsAttached)
				System.Diagnostics.Debugger.Break();
		}

	}//end of class Helper

}//end of namespace Mivotor.Chromeleon.DDK.IC.Common
