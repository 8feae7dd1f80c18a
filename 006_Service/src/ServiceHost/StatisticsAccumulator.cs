using System;
using System.Linq;

/// <summary>
/// A utility for accumulating sample values and computing simple statistics such as mean and standard deviation.
/// </summary>
internal class StatisticsAccumulator
{
  /// <summary>
  /// Only running totals are kept, so memory stays constant and two accumulators can be merged
  /// without keeping the original samples.
  /// </summary>
  private int countOfSamples;
  private double sumOfSamples;
  private double sumOfSquaredSamples;
  private double maximumSample;
  private double minimumSample;

  /// <summary>
  /// Clear any samples that were previously added.
  /// </summary>
  public void ClearSamples()
  {
    countOfSamples = 0;
    sumOfSamples = 0.0;
    sumOfSquaredSamples = 0.0;
    minimumSample = 0.0;
    maximumSample = 0.0;
  }

  /// <summary>
  /// Add a new sample value to the accumulator.
  /// </summary>
  /// <param name="sample">The sample to add.</param>
  public void AddSample(double sample)
  {
    ++countOfSamples;
    sumOfSamples += sample;
    sumOfSquaredSamples += (sample * sample);
    // The first sample sets both extremes. After that a sample can move at most one of them, since
    // a value below the minimum cannot also be above the maximum.
    if (countOfSamples == 1)
    {
      minimumSample = sample;
      maximumSample = sample;
    }
    else if (sample < minimumSample)
    {
      minimumSample = sample;
    }
    else if (sample > maximumSample)
    {
      maximumSample = sample;
    }
  }

  /// <summary>
  /// Add the list of samples from another accumulator.
  /// </summary>
  /// <param name="otherAccumulator">The other accumulator whose list of samples are to be added.</param>
  public void AddAccumulator(StatisticsAccumulator otherAccumulator)
  {
    // An empty receiver copies the other's extremes as they are, which are 0.0 when the other is
    // empty too. An empty other leaves a non-empty receiver's extremes unchanged.
    if (countOfSamples == 0)
    {
      minimumSample = otherAccumulator.minimumSample;
      maximumSample = otherAccumulator.maximumSample;
    }
    else if (otherAccumulator.countOfSamples > 0)
    {
      minimumSample = Math.Min(minimumSample, otherAccumulator.minimumSample);
      maximumSample = Math.Max(maximumSample, otherAccumulator.maximumSample);
    }
    countOfSamples += otherAccumulator.countOfSamples;
    sumOfSamples += otherAccumulator.sumOfSamples;
    sumOfSquaredSamples += otherAccumulator.sumOfSquaredSamples;
  }

  /// <summary>
  /// The number of samples that were added
  /// </summary>
  public int CountOfSamples { get { return countOfSamples; } }
  public double MinimumSample { get { return minimumSample; } }
  public double SumOfSamples { get { return sumOfSamples; } }
  public double SumOfSquaredSamples { get { return sumOfSquaredSamples; } }
  public double MaximumSample { get { return maximumSample; } }

  /// <summary>
  /// Compute the mean of the provided samples.
  /// </summary>
  /// <returns>The mean of the provided samples.</returns>
  public double ComputeMean()
  {
    // An empty accumulator reports 0 instead of dividing by zero.
    if (countOfSamples < 1) return 0.0;
    return sumOfSamples / countOfSamples;
  }

  /// <summary>
  /// Compute the standard deviation of the provided samples.
  /// </summary>
  /// <returns>The standard deviation of the provided samples.</returns>
  public double ComputeStandardDeviation()
  {
    if (countOfSamples < 1) return 0.0;
    // Population standard deviation, dividing by n rather than n - 1. For samples 2 and 4 the sums
    // are 6 and 20, so (20 - 36 / 2) / 2 = 1 and the result is 1.
    return Math.Sqrt((sumOfSquaredSamples - (sumOfSamples * sumOfSamples) / countOfSamples) / countOfSamples);
  }

  /// <summary>
  /// compose a displayable string representation of the statistics
  /// </summary>
  /// <returns>a string summarizing the statistics</returns>
  public override string ToString()
  {
    // Fields are count, mean, standard deviation, minimum, maximum, sum and sum of squares, in
    // that order, separated by commas with no header.
    return string.Format("{0},{1},{2},{3},{4},{5},{6}",
      CountOfSamples,
      ComputeMean(),
      ComputeStandardDeviation(),
      MinimumSample,
      MaximumSample,
      sumOfSamples,
      sumOfSquaredSamples
      );
  }
}
