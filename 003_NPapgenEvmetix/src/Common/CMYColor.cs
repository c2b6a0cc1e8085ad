/*
 * Holds a cyan, magenta and yellow triple whose components must each lie between 0 and 1. The
 * constructor and every setter check values through IsValueValid and throw a plain Exception
 * otherwise.
 */
using System;

namespace NPapgen.Evmetix.Common
{
	public struct CMYColor
	{
		private float _cyan;
		private float _magenta;
		private float _yellow;
		public CMYColor(float cyan, float magenta, float yellow)
		{
			// One bad component rejects the whole color before any field is assigned.
			if (!IsValueValid(cyan) || !IsValueValid(magenta) || !IsValueValid(yellow))
				throw new Exception("CMYK color parameters values must be between 0 and 1");
			_cyan = cyan;
			_magenta = magenta;
			_yellow = yellow;
		}
		public float Cyan
		{
			get { return _cyan; }
			set
			{
				if (IsValueValid(value))
				{
					_cyan = value;
				}
				else
				{
					throw new Exception("CMYK color parameters values must be between 0 and 1");
				}
			}
		}
		public float Magenta
		{
			get { return _magenta; }
			set
			{
				if (IsValueValid(value))
				{
					_magenta = value;
				}
				else
				{
					throw new Exception("CMYK color parameters values must be between 0 and 1");
				}
			}
		}
		public float Yellow
		{
			get { return _yellow; }
			set
			{
				if (IsValueValid(value))
				{
					_yellow = value;
				}
				else
				{
					throw new Exception("CMYK color parameters values must be between 0 and 1");
				}
			}
		}
		public static bool IsValueValid(float value)
		{
			// Accepts 0 through 1 inclusive: for example, 0.5 passes while -0.1 and 1.2 fail, and
			// NaN fails both comparisons.
			return (Math.Abs(value) <= 1 && value >= 0);
		}
	}
}
