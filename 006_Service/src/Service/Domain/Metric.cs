/*
 * Holds summary statistics for one measured id and unit: count, average, standard deviation,
 * extremes, sum and sum of squares.
 */
namespace Service.Domain
{
	public class Metric
	{
		public string id { get; set; }
		public string unit { get; set; }
		public int count { get; set; }
		public double average { get; set; }
		public double standardDeviation { get; set; }
		public double min { get; set; }
		public double max { get; set; }
		public double sum { get; set; }
		public double sumOfSquares { get; set; }
	}
}
