/*
 * Stand-in for the engine: what a program tells the engine about itself, and the program's entry
 * the engine calls once its window is open.
 */
namespace Nucleus.Engine
{
	public enum AppType
	{
		Game,
		Visual_Novel,
	}

	public class StartupInfo
	{
		public string AppName { get; set; } = "Nucleus";
		public string AppIdentifier { get; set; } = "";
		public string AppCreator { get; set; } = "";
		public string AppURL { get; set; } = "";
		public AppType AppType { get; set; }
	}

	public interface IGameDLL
	{
		void Init();
	}
}

namespace Nucleus.Common.Engine
{
	public interface IEngineAPI
	{
		void SetStartupInfo(Nucleus.Engine.StartupInfo info);
		void Run();
	}
}

namespace Nucleus
{
	/// <summary>
	/// Makes a service provider the current one for its lifetime, and disposes it at the end.
	/// </summary>
	public sealed class ServiceLocatorScope : IDisposable
	{
		public static IServiceProvider? Current { get; private set; }
		private readonly IServiceProvider provider;

		public ServiceLocatorScope(IServiceProvider provider)
		{
			this.provider = provider;
			Current = provider;
		}

		public void Dispose()
		{
			if (Current == provider)
				Current = null;
			(provider as IDisposable)?.Dispose();
		}
	}
}
