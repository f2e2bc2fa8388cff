namespace LanriVo
{
	/// <summary>Source types of custom data to read settings from</summary>
	public enum ConfigurationType : int
	{
		/// <summary>Set of values to read from SysLog_Keys application config</summary>
		IxroTix = 0,
		/// <summary>Set of values to read from CMS application config</summary>
		VALSAFEN_V3 = 1,
		/// <summary>Set of values to read from CMS application config</summary>
		VALSAFEN_V4 = 2,
		/// <summary>Set of values to read from BelneTiaWSCConsumer application config</summary>
		BelneTia = 3,
		/// <summary>Set of values to read from WISESample application config</summary>
		WISE = 4,
	}
}
