namespace NPapgen.Evmetix
{
	/// <summary>
	/// Describes the possible styluspidget sizes.
	/// </summary>
	public enum StylePidgetSize
	{
		/// <summary>
		/// The least size of a stylus pidget.
		/// </summary>
		SIZE_SMALL = 0,
		/// <summary>
		/// The medium size of a stylus pidget.
		/// </summary>
		SIZE_MEDIUM,
		/// <summary>
		/// The the largest size of a stylus pidget.
		/// </summary>
		SIZE_LARGE
	}
}
