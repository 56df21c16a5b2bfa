namespace Pi.Research.CalTool.Regrading.Example
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;

  /// <summary>
  /// Plays the native COM host: loads a regrade assembly into the Engine, runs one of its
  /// functions and cleans up, printing each HRESULT.
  /// </summary>
  static class Program
  {
    static int Main(string[] args)
    {
      if (args.Length < 3)
      {
        Console.WriteLine("usage: Example <regrade.dll> <function> <value count> [argument ...]");
        return 1;
      }

      // Each argument is a scalar (size -1) or a comma separated vector, laid end to end
      List<double> argumentValues = new List<double>();
      List<int> argumentSizes = new List<int>();
      for (int i = 3; i < args.Length; i++)
      {
        string[] numbers = args[i].Split(',');
        foreach (string number in numbers)
          argumentValues.Add(double.Parse(number, CultureInfo.InvariantCulture));
        argumentSizes.Add(numbers.Length == 1 ? -1 : numbers.Length);
      }

      ICTRegradeFunctions engine = new Engine();
      int init = engine.Init(File.ReadAllBytes(args[0]));
      Console.WriteLine("Init: 0x{0:X8}", init);

      int run = 0;
      if (init == 0)
      {
        Array values = new double[int.Parse(args[2], CultureInfo.InvariantCulture)];
        string message;
        run = engine.Run(args[1], argumentValues.ToArray(), argumentSizes.ToArray(), ref values, out message);
        Console.WriteLine("Run: 0x{0:X8}", run);
        foreach (double value in values)
          Console.WriteLine(value.ToString(CultureInfo.InvariantCulture));
        Console.WriteLine("Message: {0}", message);
      }

      int cleanUp = engine.CleanUp();
      Console.WriteLine("CleanUp: 0x{0:X8}", cleanUp);
      return init == 0 && run == 0 && cleanUp == 0 ? 0 : 1;
    }
  }
}
