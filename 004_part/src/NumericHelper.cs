/*
 * Provides Visual Basic style numeric helpers. IsNumeric accepts culture-aware numbers, hex with a
 * "0x" or "&H" prefix, and boolean words. The Val overloads turn strings, objects and chars into
 * numbers and return 0 instead of throwing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
static class NumericHelper
{

	internal static bool IsNumeric(object expression)
	{
		if (expression == null)
		{
			return false;
		}
		else if (expression is string)
		{
			string expressionStr = (string) expression;
			// First, try to parse as a number with current culture (e.g. "11.23")
			if (double.TryParse(expressionStr, NumberStyles.Any, NumberFormatInfo.CurrentInfo, out _))
			{
				return true;
			}
			// Check for hex
			if (expressionStr.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				// The digits after the prefix must be valid hex that fits a long, e.g. "&HFF"
				// passes but "0xZZ" does not.
				if (long.TryParse(expressionStr.Substring("0x".Length), NumberStyles.AllowHexSpecifier, NumberFormatInfo.CurrentInfo, out _))
				{
					return true;
				}
			}
			// Check for hex with base prefix
			else if (expressionStr.StartsWith("&H", StringComparison.OrdinalIgnoreCase))
			{
				if (long.TryParse(expressionStr.Substring("&H".Length), NumberStyles.AllowHexSpecifier, NumberFormatInfo.CurrentInfo, out _))
				{
					return true;
				}
			}
		}
		else
		{
			if (double.TryParse(expression.ToString(), out _))
			{
				return true;
			}
		}
		// "True" and "false" count as numeric here.
		if (bool.TryParse(expression.ToString(), out _))
		{
			return true;
		}
		return false;
	}

	internal static double Val(string expression)
	{
		if (expression == null)
			return 0;
		// Check for hex
		if (expression.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
		{
			// A prefixed hex value is returned as a double, e.g. "&H1F" gives 31; invalid hex
			// digits fall through to the trimming loop.
			if (long.TryParse(expression.Substring("0x".Length), NumberStyles.AllowHexSpecifier, NumberFormatInfo.CurrentInfo, out var resultLong))
			{
				return resultLong;
			}
		}
		// Check for hex with base prefix
		else if (expression.StartsWith("&H", StringComparison.OrdinalIgnoreCase))
		{
			if (long.TryParse(expression.Substring("&H".Length), NumberStyles.AllowHexSpecifier, NumberFormatInfo.CurrentInfo, out var resultLong))
			{
				return resultLong;
			}
		}
        // Iterate through expression in reverse order, progressively trimming characters from the end until double.TryParse is valid
        for (int i = expression.Length; i > 0; i--)
		    if (double.TryParse(expression.Substring(0, i), out var result))
				return result;
		return 0d;
	}

	internal static double Val(object expression)
	{
		if (expression == null)
		{
			return 0;
		}
		else if (double.TryParse(expression.ToString(), out var result))
		{
			return result;
		}
		else if (bool.TryParse(expression.ToString(), out bool resultBool))
		{
			// True maps to -1 and false to 0.
			return resultBool ? -1 : 0;
		}
		else if (DateTime.TryParse(expression.ToString(), out DateTime resultDateTime))
		{
			// A date string yields only its day of the month.
			return resultDateTime.Day;
		}
		return 0;
	}

	internal static int Val(char expression)
	{
        // A digit char gives its value, e.g. '7' gives 7; any other char gives 0.
        if (int.TryParse(expression.ToString(), out int result))
            return result;
		return 0;
	}

}
