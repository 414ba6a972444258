namespace GUISystem
{
	/// <summary>
	/// Hands out ControlProperty values past the built-in ones, for properties that users of the library store on controls.
	/// </summary>
	public static class ControlProperties
	{
		static int s_registeredCount = 0;

		/// <summary>
		/// Each call returns a new value (Max, Max+1, ...), even for a repeated name.
		/// </summary>
		public static ControlProperty RegisterProperty( string name ) {
			return ControlProperty.Max + s_registeredCount++;
		}
	}
}
