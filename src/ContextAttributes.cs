/*
 * Numbers the context attributes a caller can set, each with a fixed value starting at 1.
 */
namespace valdario
{
    public enum ContextAttribute
    {
        compressed = 1, applAuthKey = 2, applAuthFile = 3, certificateX509 = 4, connectionTimeout = 5,
		/// <summary>
		/// The tens digit picks the alternative slot and the units digit picks host (1) or port
		/// (2), e.g. 122 is alternativePort2.
		/// </summary>
		alternativeHost1=111, alternativePort1=112, alternativeHost2=121, alternativePort2=122, alternativeHost3=131, alternativePort3=132
    }
}
