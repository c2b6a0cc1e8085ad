namespace NPapgen.Evmetix
{
    /// <summary>
    /// Font encoding documentation.
    /// </summary>
    public enum FontEncoding
    {
        /// <summary>Utf16 font.</summary>
        Unicode = 0,
        /// <summary>JIS (no longer supported).</summary>
        JIS,
        /// <summary>Shift-JIS font.</summary>
        SJIS,
        /// <summary>Mac OS (Roman) font.</summary>
        MacOS
    }

    /// <summary>
    /// Origo positions for drawing area coordinate systems.
    /// </summary>
    public enum OriginDefinitions
    {
        /// <summary> Origo at bottom left. </summary>
        ORIGO_BOTTOM_LEFT = 1,
        /// <summary> Origo as top left. </summary>
        ORIGO_TOP_LEFT = 2,
        /// <summary> Origo at the centre. </summary>
        CENTRED = 3,
    };
}
