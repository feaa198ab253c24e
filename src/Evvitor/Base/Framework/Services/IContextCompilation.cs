using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services
{
	/// <summary>
	/// Implement this interface to get notified, when contexts are compiling / compiled.
	/// </summary>
	public interface IContextCompilation
	{
		/// <summary>
		/// Called after compilation of the context has finished.
		/// </summary>
		void OnCompiled(IContext context);

		/// <summary>
		/// Called before compilation of the context begins.
		/// </summary>
		void OnCompiling(IContext context);

		/// <summary>
		/// Called after configuration of the context has finished.
		/// </summary>
		void OnConfigured(IContext context);

		/// <summary>
		/// Called before configuration of the context begins.
		/// </summary>
		void OnConfiguring(IContext context);
	}
}
