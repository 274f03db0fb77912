using System.Linq;
using Anagram;
using Xunit;

public class NoiseResultTests
{
    [Fact]
    public void StatisticsAndKeysFollowTheRules()
    {
        Program.NoiseResult result = new Program.NoiseResult { range = 10, nplc = 0.1 };
        Assert.Equal(0, result.StandardDeviationInPPM());

        // 1, 2 and 3 µV on the 10V range: mean 2µV = 0.2ppm, population sd sqrt(2/3)µV.
        result.AddResult(1e-6);
        result.AddResult(2e-6);
        result.AddResult(3e-6);
        Assert.Equal(3, result.actualCount);
        Assert.Equal(2e-6, result.Mean(), 12);
        Assert.Equal(0.2, result.MeanInPPM(), 9);
        Assert.Equal(0.0816497, result.StandardDeviationInPPM(), 6);

        Assert.Equal("10/0.1", result.Key());
        Assert.Equal(result.Key(), Program.NoiseResult.Key(10, 0.1));

        // NPLC settings down to 0.001 each get a key of their own.
        double[] smallNplcs = { 0.001, 0.002, 0.005, 0.01 };
        Assert.Equal(smallNplcs.Length, smallNplcs.Select(nplc => Program.NoiseResult.Key(10, nplc)).Distinct().Count());
    }
}
