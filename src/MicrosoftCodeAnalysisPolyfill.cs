namespace Microsoft.CodeAnalysis
{
	// Supress warnings "duplicate definition of 'EmbeddedAttribute', if the code compiled targets development to a
	// .NET framework <4.6 - as of 2021, there's still no proper solution for this.
	// see: https://developercommunity.visualstudio.com/t/buildoptionsembedanalyzersource-in-cproj-results-in/1203370#T-N1264707
	#pragma warning disable 0436
	[System.AttributeUsage(System.AttributeTargets.All, Inherited = false, AllowMultiple = false)]
	internal sealed class EmbeddedAttribute : System.Attribute{}
	#pragma warning restore 0436
}
