namespace NPapgen.Evmetix
{
	/// <summary>
	/// Defines that length units used in the receiving program are to be interpreted  as.
	/// Aunit, milimeter, inch, point.
	/// </summary>
	public enum ScaleType
	{
		/// <summary>
		/// Scale of 1 equals length units in Aunits.
		/// </summary>
		SCALE_AD = 1,
		/// <summary>
		///Scale of 1 equals length units in milimeters.
		/// </summary>
		SCALE_MM, 
		/// <summary>
		/// Scale of 1 equals length units in inches.
		/// </summary>
		SCALE_INCH, 
		/// <summary>
		/// Scale of 1 equals length units in points.
		/// </summary>
		SCALE_PT	
	}
}
