/*
 * Plain mutable data holder pairing an input object with a numeric value; each property reads or
 * writes its backing field without checks.
 */
namespace MiveNia
{
  public class RedactionServiceCreateMarkupBurnerRequestWithOptParams  {
private RedactionServiceCreateMarkupBurnerRequestWithOptParamsInput inputValue;
public RedactionServiceCreateMarkupBurnerRequestWithOptParamsInput input { get { return inputValue; } set { inputValue = value; } }
/// <summary>
/// Defaults to 0 when never set and accepts negative values, since nothing validates it.
/// </summary>
private long minSecondsAvailableValue;
public long minSecondsAvailable { get { return minSecondsAvailableValue; } set { minSecondsAvailableValue = value; } }
}

}
