namespace Pi.Research.CalTool.Regrading
{
  using System;
  using System.Reflection;
  using System.Runtime.InteropServices;
  using System.Security;
  using System.Security.Permissions;
  using System.Security.Policy;
  using System.Diagnostics.CodeAnalysis;

  /// <summary>
  /// COM visible managed wrapper around .NET regrading engine functions
  /// </summary>
  [ComVisible(true)]
  [Guid("6B68460B-B81B-4a31-AAD3-47DB81DD0232")]
  [ClassInterface(ClassInterfaceType.None)]
  [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Regrade")]
  public sealed class Engine : ICTRegradeFunctions
  {
    AppDomain m_domain;
    CodeLoader m_loader;

    // Default construction
    public Engine() { }

    // Managed wrapper implementation
    public int CleanUp()
    {
      // Unload throws if Init never created a domain, because m_domain is then null.
      m_loader = null;
      AppDomain.Unload(m_domain);
      return (int)HResults.S_OK;
    }

    [SuppressMessage("Microsoft.Security", "CA2103:ReviewImperativeSecurity", Justification = "We want to allow read access to the CalTool install directory")]
    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public int Init(byte[] assemblyData)
    {
      HResults returnCode = HResults.E_FAIL;

      // First make sure we have valid code to execute
      Assembly tempAssembly = Assembly.Load(assemblyData);

      if (tempAssembly != null)
      {
        AppDomainSetup setupInfo = new AppDomainSetup();
        setupInfo.ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

        PermissionSet permissions = new PermissionSet(PermissionState.None);
        permissions.AddPermission(new SecurityPermission(SecurityPermissionFlag.Execution));
        // The sandbox may read and list only the application base directory, which lets
        // CodeLoader's own assembly be resolved there.
        permissions.AddPermission(new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.PathDiscovery, setupInfo.ApplicationBase));

        Assembly engineAssembly = Assembly.GetExecutingAssembly();

        // Create a new AppDomain with the sandbox permission set
        m_domain = AppDomain.CreateDomain("RegradeEngineDomain", null, setupInfo, permissions, new StrongName(new StrongNamePublicKeyBlob(engineAssembly.GetName().GetPublicKey()), engineAssembly.GetName().Name, engineAssembly.GetName().Version));

        try
        {
          // Create a new code loader object, using the code loader to pass the custom code to the
          // new app domain and to marshal the results back, since the engine's app domain is so
          // restricted
          m_loader = (CodeLoader)m_domain.CreateInstanceFrom(engineAssembly.Location, typeof(CodeLoader).FullName).Unwrap();
          // CreateInstanceFrom returns a proxy, so Load and later Run execute inside the sandbox
          // domain and only serializable values cross back.
          if (m_loader.Load(assemblyData))
            returnCode = HResults.S_OK;
        }
        catch (SecurityException)
        {
          // Any failure is reported as an HRESULT instead of throwing, since the caller is native
          // COM code.
          returnCode = HResults.E_ACCESSDENIED;
        }
        catch (Exception)
        {
          returnCode = HResults.E_UNEXPECTED;
        }
      }

      return (int)returnCode;
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    public int Run(string functionName, double[] argumentValues, int[] argumentSizes, ref Array values, out string message)
    {
      HResults returnCode = HResults.E_FAIL;
      message = String.Empty;

      try
      {
        // Execute our custom expression
        message = m_loader.Run(functionName, argumentValues, argumentSizes, ref values);
        returnCode = HResults.S_OK;
      }
      catch (Exception ex)
      {
        // Permission failures inside user code surface wrapped in the TargetInvocationException
        // from method.Invoke, so only the inner exception is inspected.
        SecurityException se = ex.InnerException as SecurityException;
        if (se != null)
        {
          // Custom regrade assembly tried to access assemblies it shouldn't touch
          returnCode = HResults.E_ACCESSDENIED;
        }
        else
        {
          // Prefers the inner exception's text so the host sees the user code's own error rather
          // than the reflection wrapper.
          message = (ex.InnerException ?? ex).Message;
          returnCode = HResults.E_UNEXPECTED;
        }
      }

      return (int)returnCode;
    }

    /// <summary>
    /// Code shunting object that loads and executes a method from
    /// an in-memory assembly.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible", Justification = "Needs to be visible to be called in partially trusted AppDomain")]
    public sealed class CodeLoader : MarshalByRefObject
    {
      Assembly m_assembly;

      /// <summary>
      /// Default construction
      /// </summary>
      public CodeLoader() { }

      /// <summary>
      /// Loads the provided assembly into the current AppDomain
      /// </summary>
      /// <param name="assemblyData">The assembly's byte content to load</param>
      /// <returns>True if the assembly was loaded properly, false otherwise</returns>
      public bool Load(byte[] assemblyData)
      {
        // Loading with SecurityContextSource.CurrentAppDomain gives the user assembly the sandbox
        // domain's restricted grant, not the evidence of whoever supplied the bytes.
        m_assembly = Assembly.Load(assemblyData, null, SecurityContextSource.CurrentAppDomain);

        return (m_assembly != null);
      }

      /// <summary>
      /// Executes the requested method from the loaded assembly with the
      /// provided arguments.
      /// </summary>
      /// <param name="functionName">The name of the method to execute</param>
      /// <param name="argumentValues">The linearized method arguments list</param>
      /// <param name="argumentSizes">The size of each method argument ((-1) for scalar types, array length for vector types)</param>
      /// <param name="values">The return value of the method</param>
      /// <returns>A string containing any relevent messages from the execution of the method</returns>
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "This is checked")]
      [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2", Justification = "This is checked")]
      [SuppressMessage("Microsoft.Design", "CA1045:DoNotPassTypesByReference", MessageId = "3#")]
      public string Run(string functionName, double[] argumentValues, int[] argumentSizes, ref Array values)
      {
        // Validate inputs
        if (argumentSizes != null && argumentValues == null)
          throw new ArgumentNullException("argumentValues");

        if (argumentValues != null && argumentSizes == null)
          throw new ArgumentNullException("argumentSizes");

        int paramCount = argumentSizes != null ? argumentSizes.Length : 0;

        // Create arguments array including space for method arguments,
        // method return values and messages
        object[] arguments = new object[checked(paramCount + 2)];

        // Directly assign message reference
        arguments[checked(paramCount + 1)] = String.Empty;

        // We need to un-linearize the input arguments before using the method
        // reflection to call the provided method
        MethodInfo method = m_assembly.GetTypes()[0].GetMethod(functionName);

        if (method != null)
        {
          if (paramCount > 0)
          {
            int argumentIndex = 0;
            // All index arithmetic is checked so oversized sizes from the host raise an exception,
            // reported as E_UNEXPECTED, instead of wrapping.
            for (int i = 0; i < paramCount; i = checked(i + 1))
            {
              int argSize = argumentSizes[i];
              // A size of -1 marks a scalar that uses one value; any other size takes that many
              // consecutive values. Example: sizes {-1, 3} consume values[0] as a double and
              // values[1..3] as a double[3], needing at least 4 values.
              if (checked(argumentIndex + (argSize == -1 ? 1 : argSize)) > argumentValues.Length)
                throw new ArgumentException("Array not large enough to fit all arguments", "argumentValues");

              if (argSize != -1)
              {
                // A negative size other than -1 makes this allocation throw.
                double[] array = new double[argSize];
                Array.Copy(argumentValues, argumentIndex, array, 0, argSize);
                arguments[i] = array;
                argumentIndex = checked(argumentIndex + argSize);
              }
              else
              {
                arguments[i] = argumentValues[argumentIndex];
                argumentIndex = checked(argumentIndex + 1);
              }
            }
          }

          // The method must take exactly paramCount inputs, then the ref result array, then the
          // ref/out message string; the result array written back through arguments is copied into
          // the caller's ref parameter after the call.
          arguments[paramCount] = values;

          // Execute the user submitted code
          method.Invoke(null, arguments);
          values = (Array)arguments[paramCount];
        }

        // Slot paramCount + 1 starts as String.Empty, so this never sees null unless the invoked
        // method assigns null to its last out/ref parameter; when no method matches functionName
        // an empty message is returned with no error.
        return arguments[checked(paramCount + 1)].ToString();
      }
    }
  }

  enum HResults
  {
    S_OK = 0,
    /// <summary>
    /// Standard COM HRESULT values; unchecked keeps the high bit set in the int representation.
    /// </summary>
    E_FAIL = unchecked((int)0x80004005),
    E_UNEXPECTED = unchecked((int)0x8000FFFF),
    E_ACCESSDENIED = unchecked((int)0x80070005),
  };

  [ComVisible(true)]
  [Guid("5159C334-FD1F-4323-A25B-A000EE05FECC")]
  [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
  [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Regrade")]
  public interface ICTRegradeFunctions
  {
    /// <summary>
    /// PreserveSig returns the HRESULT as the method's int result instead of converting failures
    /// into COM exceptions.
    /// </summary>
    [ PreserveSig ]
    [return: MarshalAs(UnmanagedType.Error)] int Init(
    byte[] assemblyData);  // Expects the byte content of the assembly to load

    [ PreserveSig ]
    [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "4#")]
    [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "3#")]
    [return: MarshalAs(UnmanagedType.Error)] int Run(
    string functionName,          // Expects a string typed name for the method
    [In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] double[] argumentValues,  // Expects an array of doubles
    [In][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_I4)] int[] argumentSizes,    // Expects an array of integers (input argument sizes)
    [In, Out][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_R8)] ref Array values,  // Expects an array as reference and returns an array of doubles
    out string message);         // Expects a string reference that the method will return strings for

    [ PreserveSig ]
    [return : MarshalAs(UnmanagedType.Error)] int CleanUp();
  }
}
