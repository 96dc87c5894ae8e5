/*
 * Tests InteroperableService's string helpers. Each helper is called on a fresh instance with
 * fixed input and compared to a literal result, with no terminal involved.
 */
using Xunit;

namespace CoreRenvarexECR.Tests
{
    public class HelperTests
    {
        private readonly InteroperableService service = new InteroperableService();

        [Fact]
        public void ComputeSha256HashGivesLowercaseHexOfUtf8()
        {
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", service.ComputeSha256Hash("abc"));
        }

        [Fact]
        public void MaskDigitsPanKeepsFirstSixAndLastFourDigitsAcrossSeparators()
        {
            // Masking counts digits, not characters: the first six digits (4111, 11) and the last
            // four stay, the six between become '*', and each '-' keeps its place.
            Assert.Equal("4111-11**-****-1111", service.MaskDigitsPan("4111-1111-1111-1111"));
        }

        [Fact]
        public void ReplyFieldHelpersDecodeFields()
        {
            Assert.Equal("11", service.CheckingTransactionType("B2"));
            Assert.Equal("50", service.CheckingTransactionType("ZZ"));
            // Each pair of hex digits becomes one character: 43 gives 'C' and 32 gives '2'.
            Assert.Equal("C2", InteroperableService.ConvertHex("4332"));
            Assert.Equal("a;;b;", service.ConvertStringArrayToString(new[] { "a", null, "b" }));
        }
    }
}
