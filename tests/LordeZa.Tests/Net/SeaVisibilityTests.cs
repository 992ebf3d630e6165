/*
 * Tests the square area around a point where entities count as visible and the sound falloff
 * inside it. The square reaches 1050 world units from the centre along each axis, edge included;
 * NaN is outside and padding widens it.
 */
using LordeZa.Net;
using Xunit;

namespace LordeZa.Tests.Net
{
    public class SeaVisibilityTests
    {
        [Fact]
        public void Visibility_IsASquareInclusiveAtItsEdge()
        {
            Assert.True(SeaVisibility.IsInLocalVisibility(1050f, -1050f, 0f, 0f));
            Assert.False(SeaVisibility.IsInLocalVisibility(1050.5f, 0f, 0f, 0f));
            // Padding 2 adds 2 × 150, so the edge moves out to 1350.
            Assert.True(SeaVisibility.IsInLocalVisibility(1350f, 0f, 0f, 0f, 2));   // padding widens by 150 per coord
            Assert.False(SeaVisibility.IsInLocalVisibility(1051f, 0f, 0f, 0f, -3)); // negative padding counts as zero
            Assert.False(SeaVisibility.IsInLocalVisibility(float.NaN, 0f, 0f, 0f));
        }

        [Fact]
        public void AudioAttenuation_FadesToZeroAtTheEdge()
        {
            Assert.Equal(1f, SeaVisibility.GetAudioAttenuation(5f, 5f, 5f, 5f));
            // The larger axis offset, 525, is half of 1050, and 0.3536 is 0.5 raised to the power
            // 1.5.
            Assert.Equal(0.3536f, SeaVisibility.GetAudioAttenuation(525f, 100f, 0f, 0f), 3);
            Assert.Equal(0f, SeaVisibility.GetAudioAttenuation(0f, 1050f, 0f, 0f));
            // An infinite distance gives 0, not NaN.
            Assert.Equal(0f, SeaVisibility.GetAudioAttenuation(float.PositiveInfinity, 0f, 0f, 0f));
        }
    }
}
