/*
 * Sets up a plugin that adjusts jump-list retrieval from a global settings flag and looks after a
 * custom-title rules file on disk. The constructor applies the current settings, keeps listening
 * for changes, then moves a rules file from the older data-directory location to the retriever's
 * local path and writes default content there if nothing is present. The service configurator
 * builds one jump-list retriever and one title retriever and registers them as singletons, so the
 * plugin's constructor receives those same instances.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;
[Plugin]
public class CustomTitlePlugin : IDisposable
{
    public const string RstudioAppId = "<rstudio-app-id>";
    public const string RiderAppId = "<rider-app-id>";
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _subscribe;

    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        _customTitleRetreiver = customTitleRetreiver;


        // The subscription covers later changes, and the explicit call on the current snapshot
        // applies the flag at startup; both rely on the retriever field assigned above.
        _subscribe = appSettings.SafeSubscribe(Watch);
        var snapshot = appSettings.GetSnapshot();
        Watch(snapshot);
        // Migration runs before default creation so that an existing file in the old location is
        // moved instead of being blocked by a freshly written default.
        Migrate(Path.Combine(snapshot.DataDir(), "Plugins.CustomTitle"), _customTitleRetreiver.GetLocalRulesFilePath());
        CreateDefaultRulesFileIfMissing(_customTitleRetreiver.GetLocalRulesFilePath());
    }

    private void Watch(IGlobalAppSettingsSnapshot snapshot)
    {
        // A missing value and false both disable the retriever; only an explicit true enables it.
        var isSupressMissingTitlePluginMesage = snapshot.Get<bool?>("IsSupressMissingTitlePluginMesage");
        _jumpListRecentFileRetriever.SetIsEnabled(isSupressMissingTitlePluginMesage == true);
    }

    /// <summary>
    /// Default-content files never win. If the source holds only the default text it is deleted. A
    /// destination with edited text keeps the source in place. A default-content destination is
    /// replaced by the source. Errors are logged rather than thrown, so construction continues.
    /// </summary>
    private void Migrate(string source, string dest)
    {
        try
        {
            if (!File.Exists(source))
                return;
            if (File.ReadAllText(source) == Resource.LocalizedText)
            {
                File.Delete(source);
                return;
            }
            if (File.Exists(dest))
            {
                if (File.ReadAllText(dest) != Resource.LocalizedText)
                    return;
                File.Delete(dest);
            }

            CreateDirIfNotExist(dest);
            File.Move(source, dest);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    /// <summary>
    /// Writes the default text only when the file is absent, which keeps user edits intact.
    /// </summary>
    private void CreateDefaultRulesFileIfMissing(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                return;
            }

            CreateDirIfNotExist(path);
            File.WriteAllText(path, Resource.LocalizedText);
            ApplicationLog.WriteInfo("{0} was migrated", path);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    /// <summary>
    /// Takes a file path and creates its parent directory; a path with no directory part is
    /// skipped.
    /// </summary>
    private static void CreateDirIfNotExist(string source)
    {
        var sourceDir = Path.GetDirectoryName(source);
        if (sourceDir != null)
        {
            if (!Directory.Exists(sourceDir))
            {
                Directory.CreateDirectory(sourceDir);
            }
        }
    }

    public void Dispose()
    {
        _subscribe.Dispose();
        _customTitleRetreiver.Dispose();
    }
}

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        _pluginContext = pluginContext;
    }
    public void ConfigureServices(IServiceCollection services)
    {

        var jumplistRecentFileRetriever = new JumpListRecentFileRetriever();
        services.AddSingleton(jumplistRecentFileRetriever);
        var customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir,
            jumplistRecentFileRetriever);
        services.AddSingleton(customTitleRetreiver);

        // Registers the same object again under the interface, so consumers of either type share
        // the instance the plugin later disposes.
        services.AddSingleton((IDocumentRetreiver)customTitleRetreiver);
    }
}
