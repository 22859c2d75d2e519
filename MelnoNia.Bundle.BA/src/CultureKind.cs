namespace MelnoNia.Bundle.BA
{
	/// <summary>UI language of the bootstrapper.</summary>
	internal enum CultureKind
	{
		/// <summary>
		/// The order of these values is their underlying numeric value. Keep the order if the
		/// values are stored or compared as numbers.
		/// </summary>
		De,
		En
	}
}
