namespace Evvitor.Base.Framework.FrameworkServices.Configuration {
  using System;
  using System.Linq;
  using System.Reflection;
  using System.Runtime.ExceptionServices;
  using System.Xml.Serialization;
  using Evvitor.Base.Framework.Configuration;
  using Evvitor.Base.Framework.Services.ContextService;

  /// <summary>
  /// A configured implementation of <typeparamref name="T"/>: the name of the implementing type
  /// plus its key/value settings. A name without a namespace is looked up in
  /// <see cref="DefaultNamespace"/>. Every call of <see cref="GetInstance(IContext)"/> creates a new
  /// instance, handing the context and this setting to its constructor.
  /// </summary>
  public abstract class ProviderSetting<T> : SettingsBase {
    /// <summary>
    /// The implementing type, by name ("FormatString"), full name or assembly-qualified name.
    /// </summary>
    [XmlAttribute("Implementation")]
    public String Implementation { get; set; }

    /// <summary>
    /// The type used when no implementation is configured.
    /// </summary>
    [XmlIgnore]
    public Type FallbackImplementationType { get; set; }

    /// <summary>
    /// The namespace a name without namespace is resolved in.
    /// </summary>
    [XmlIgnore]
    protected virtual String DefaultNamespace => typeof(T).Namespace;

    /// <summary>
    /// The assembly the implementation is looked for first; the loaded assemblies are searched
    /// after it.
    /// </summary>
    [XmlIgnore]
    protected virtual String DefaultAssembly => typeof(T).Assembly.GetName().Name;

    /// <summary>
    /// The type of the configured implementation, the fallback type when none is configured, or
    /// null. A configured name that no loaded type has throws a <see cref="TypeLoadException"/>.
    /// </summary>
    public Type GetImplementationType() {
      if (String.IsNullOrWhiteSpace(this.Implementation)) {
        return this.FallbackImplementationType;
      }

      var name = this.Implementation.Trim();
      var typeName = name.Split(',')[0].Trim();
      var fullName = typeName.Contains('.') || String.IsNullOrEmpty(this.DefaultNamespace) ? typeName : this.DefaultNamespace + "." + typeName;

      var type = Type.GetType(name, false)
                 ?? Type.GetType(fullName, false)
                 ?? (String.IsNullOrEmpty(this.DefaultAssembly) ? null : Type.GetType(fullName + ", " + this.DefaultAssembly, false))
                 ?? AppDomain.CurrentDomain.GetAssemblies()
                              .Where(a => !a.IsDynamic)
                              .Select(a => a.GetType(fullName, false))
                              .FirstOrDefault(t => t != null);
      if (type == null) {
        throw new TypeLoadException($"The implementation '{this.Implementation}' of {typeof(T).Name} could not be found.");
      }

      return type;
    }

    /// <summary>
    /// Creates a new instance of the implementation, or returns the default of T when none is
    /// configured. The constructor with the most parameters that can all be given is used: a
    /// parameter taking an <see cref="IContext"/> gets the context (or the current one), one taking this setting gets
    /// this setting.
    /// </summary>
    public T GetInstance(IContext context = null) {
      this.OnInstanceCreating();
      var type = this.GetImplementationType();
      if (type == null) {
        return default;
      }

      if (!typeof(T).IsAssignableFrom(type)) {
        throw new InvalidOperationException($"The implementation '{type.FullName}' is no {typeof(T).Name}.");
      }

      var constructor = type.GetConstructors()
                            .Select(c => new { Constructor = c, Arguments = this.GetArguments(c.GetParameters(), context) })
                            .Where(c => c.Arguments != null)
                            .OrderByDescending(c => c.Arguments.Length)
                            .FirstOrDefault();
      if (constructor == null) {
        throw new MissingMethodException($"The implementation '{type.FullName}' has no constructor taking a context and/or its settings.");
      }

      try {
        return (T)constructor.Constructor.Invoke(constructor.Arguments);
      }
      catch (TargetInvocationException ex) when (ex.InnerException != null) {
        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        throw;
      }
    }

    /// <summary>
    /// Called before each instance is created, so a derived setting can complete its settings first.
    /// </summary>
    protected virtual void OnInstanceCreating() {
    }

    /// <summary>
    /// Creates a new instance as <see cref="GetInstance(IContext)"/> does and lets the caller
    /// initialize it before it is returned.
    /// </summary>
    public T GetInstance(Action<T> initialize, IContext context = null) {
      var instance = this.GetInstance(context);
      if (instance != null) {
        initialize?.Invoke(instance);
      }

      return instance;
    }

    /// <summary>
    /// Creates a new instance and returns it as <typeparamref name="TI"/>, or the default of TI
    /// when the implementation is none.
    /// </summary>
    public TI GetInstance<TI>(IContext context) {
      return this.GetInstance(context) is TI instance ? instance : default;
    }

    /// <summary>
    /// The value of the named setting as bool, or the default value when it is not set.
    /// </summary>
    public Boolean GetValueBool(String name, Boolean defaultValue = false) {
      return this.TryGetValue(name, out var setting) && !String.IsNullOrWhiteSpace(setting.Value) ? setting.ValueToBool() : defaultValue;
    }

    private Object[] GetArguments(ParameterInfo[] parameters, IContext context) {
      var arguments = new Object[parameters.Length];
      for (var i = 0; i < parameters.Length; i++) {
        var parameterType = parameters[i].ParameterType;
        if (parameterType == typeof(IContext)) {
          // Without a context given (filters, file protocols), the current one.
          arguments[i] = context ?? Evvitor.Base.Framework.FrameworkServices.Services.ServiceLocator.Current.GetService<IContextService>()?.Current;
        }
        else if (parameterType.IsInstanceOfType(this)) {
          arguments[i] = this;
        }
        else {
          return null;
        }
      }

      return arguments;
    }
  }
}
