using System;

namespace PrileVel
{
	public static class MyMath
	{
		/// <summary>
		/// The smallest 1, 2 or 5 times a power of ten that is not below the value: 0.12 gives
		/// 0.2, 3 gives 5, 7 gives 10.
		/// </summary>
		public static double HumanQuantCeiling(double value)
		{
			double power = Math.Pow(10, Math.Floor(Math.Log10(value)));
			foreach (double step in new double[] { 1, 2, 5 })
				if (step * power >= value)
					return step * power;
			return 10 * power;
		}
	}
}
