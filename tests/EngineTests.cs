/*
 * Tests the Engine through its ICTRegradeFunctions interface, using a regrade assembly compiled at
 * runtime from the embedded source. Most tests pass those bytes to Init, call Run by function name
 * and then call CleanUp. The checks cover how Run unpacks linearized arguments, how exceptions
 * thrown by user code become HRESULTs with a message, and that Run fails after CleanUp.
 */
namespace Pi.Research.CalTool.Regrading.Tests
{
  using System;
  using System.CodeDom.Compiler;
  using System.IO;
  using Microsoft.CSharp;
  using Xunit;

  public class EngineTests
  {
    const int S_OK = 0;
    const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
    const int E_ACCESSDENIED = unchecked((int)0x80070005);

    const string Source = @"
      public static class Regrade
      {
        public static void Offset(double offset, double[] readings, ref double[] values, ref string message)
        {
          for (int i = 0; i < readings.Length; i++)
            values[i] = readings[i] + offset;
          message = ""offset "" + offset;
        }

        public static void Scale(double x, ref double[] values, ref string message)
        {
          values = new double[] { x * 2, x * 3 };
        }

        public static void Fail(ref double[] values, ref string message)
        {
          throw new System.InvalidOperationException(""bad reading"");
        }

        public static void Forbidden(ref double[] values, ref string message)
        {
          throw new System.Security.SecurityException(""no access"");
        }
      }";

    /// <summary>
    /// Compiled once when the class is first used, and shared by every test.
    /// </summary>
    static readonly byte[] RegradeAssembly = Compile();

    static byte[] Compile()
    {
      // A GUID in the file name keeps separate compilations from writing to the same temporary
      // file.
      string path = Path.Combine(Path.GetTempPath(), "Regrade" + Guid.NewGuid().ToString("N") + ".dll");
      CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = path }, Source);
      // A compile error fails here, before any test can use the bytes.
      Assert.False(results.Errors.HasErrors);
      byte[] data = File.ReadAllBytes(path);
      File.Delete(path);
      return data;
    }

    static ICTRegradeFunctions InitEngine()
    {
      ICTRegradeFunctions engine = new Engine();
      Assert.Equal(S_OK, engine.Init(RegradeAssembly));
      return engine;
    }

    [Fact]
    public void InitLoadsRegradeAssembly()
    {
      InitEngine().CleanUp();
    }

    [Fact]
    public void RunUnlinearizesArgumentsAndFillsValues()
    {
      ICTRegradeFunctions engine = InitEngine();
      Array values = new double[3];
      string message;

      // Size -1 marks the scalar 0.5, and size 3 takes the next three values {1, 2, 3}, so Offset
      // returns {1.5, 2.5, 3.5}.
      Assert.Equal(S_OK, engine.Run("Offset", new double[] { 0.5, 1, 2, 3 }, new[] { -1, 3 }, ref values, out message));
      Assert.Equal(new[] { 1.5, 2.5, 3.5 }, (double[])values);
      Assert.Equal("offset 0.5", message);

      Assert.Equal(S_OK, engine.Run("Scale", new double[] { 2 }, new[] { -1 }, ref values, out message));
      // Scale assigns a new two-element array, so Run can hand back an array of a different length
      // than the one passed in.
      Assert.Equal(new double[] { 4, 6 }, (double[])values);
      engine.CleanUp();
    }

    [Fact]
    public void CleanUpUnloadsSandbox()
    {
      ICTRegradeFunctions engine = InitEngine();
      Array values = new double[1];
      string message;

      Assert.Equal(S_OK, engine.CleanUp());
      Assert.Equal(E_UNEXPECTED, engine.Run("Scale", new double[] { 2 }, new[] { -1 }, ref values, out message));
    }

    [Fact]
    public void RunReportsErrorsAsHResults()
    {
      ICTRegradeFunctions engine = InitEngine();
      Array values = new double[3];
      string message;

      // Passing null for both values and sizes means Run passes no arguments to the function.
      Assert.Equal(E_UNEXPECTED, engine.Run("Fail", null, null, ref values, out message));
      Assert.Equal("bad reading", message);

      Assert.Equal(E_ACCESSDENIED, engine.Run("Forbidden", null, null, ref values, out message));

      // The sizes need 1 + 3 = 4 values but only three are supplied, so Run fails.
      Assert.Equal(E_UNEXPECTED, engine.Run("Offset", new double[] { 0.5, 1, 2 }, new[] { -1, 3 }, ref values, out message));
      Assert.StartsWith("Array not large enough", message);

      // An unknown function name still returns S_OK with an empty message.
      Assert.Equal(S_OK, engine.Run("Missing", null, null, ref values, out message));
      Assert.Equal(String.Empty, message);
      engine.CleanUp();
    }

    [Fact]
    public void InitRejectsBytesThatAreNoAssembly()
    {
      // Init throws on bytes that are not an assembly instead of returning an HRESULT.
      Assert.Throws<BadImageFormatException>(() => new Engine().Init(new byte[] { 1, 2, 3 }));
    }
  }
}
