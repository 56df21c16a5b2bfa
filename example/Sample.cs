// User code: a small regrade assembly for the example host, built on its own with mcs.
public static class Sample
{
  // Adds an offset to each reading
  public static void Offset(double offset, double[] readings, ref double[] values, ref string message)
  {
    for (int i = 0; i < readings.Length; i++)
      values[i] = readings[i] + offset;
    message = "Added " + offset + " to " + readings.Length + " readings";
  }
}
