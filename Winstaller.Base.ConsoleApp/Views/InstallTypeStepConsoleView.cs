/*
 * Console form of the install-type step. It picks per-user or machine-wide, then the folder when a
 * custom folder is allowed, then the offered shortcuts, and then checks free disk space. Both
 * candidate folders come from the context's unresolved folder template, resolved under the
 * per-user and machine-wide roots. Defaults come from values already saved in the context, then
 * from the config. On a disk-space retry the whole choice is asked again, and on success the path,
 * type and shortcut flags are written to the context before Next is raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Core.Context;
using Winstaller.Core.Interfaces;
using Winstaller.Core.Services;
using Winstaller.Core.Steps;
using Winstaller.Sdk;
using Winstaller.Sdk.Services;

namespace Winstaller.Base.ConsoleApp
{
    /// <summary>
    /// Asks for per-user or machine-wide, the folder (when a custom folder is allowed) and the
    /// offered shortcuts, checks the free space, then stores the choice in the context the way the
    /// window installer does. A silent run takes the config's defaults.
    /// </summary>
    public class InstallTypeStepConsoleView : ConsoleStepViewBase<InstallTypeStep>
    {
        protected override Task RunAsync(InstallTypeStep step, IConsoleContext context)
        {
            var ctx = step.Context;
            bool silent = ctx.IsSilent;
            var config = ctx.GetService<InstallerConfig>();
            var properties = step.Config?.Properties;

            // Step properties "allowcustomdir" or "allowcustompath" override the config. A value
            // Convert.ToBoolean cannot read keeps the config value.
            bool allowCustom = config?.Installation?.AllowCustomDir ?? false;
            if (properties != null)
            {
                if (properties.TryGetValue("allowcustomdir", out var allowValue) || properties.TryGetValue("allowcustompath", out allowValue))
                {
                    try { allowCustom = Convert.ToBoolean(allowValue); } catch { }
                }
            }

            // A shortcut is offered only when the config defines it, unless a step property says
            // otherwise.
            bool showDesktop = ReadFlag(properties, config?.Shortcut?.Desktop != null, "desktop", "desktopshortcut");
            bool showStartMenu = ReadFlag(properties, config?.Shortcut?.Menu != null, "menu", "startmenushortcut");

            var resolver = ctx.GetService<IPathVariableResolver>();
            if (resolver == null)
            {
                // The fallback resolver knows only "appname", set to the app name without
                // normalizing.
                resolver = new PathVariableResolver();
                resolver.SetVariable("appname", ctx.AppName);
            }

            // With the default "%appname%" the two choices are %localappdata%\<appname> and
            // %programfiles%\<appname>, both resolved.
            var dir = ctx.Data.TryGetValue(ContextDataKeys.InstallationDir, out var configuredDir) && !string.IsNullOrEmpty(configuredDir) ? configuredDir : "%appname%";
            string localPath = resolver.Resolve(Path.Combine("%localappdata%", dir));
            string systemPath = resolver.Resolve(Path.Combine("%programfiles%", dir));

            // A type already saved in the context wins over the config. "system" maps to 2 and any
            // other saved value maps to 1 (local).
            int defaultType = ctx.Data.TryGetValue(ContextDataKeys.InstallationType, out var savedType)
                ? (savedType == "system" ? 2 : 1)
                : (string.Equals(config?.Installation?.Type, "system", StringComparison.OrdinalIgnoreCase) ? 2 : 1);

            // Each pass asks for everything again. Only a disk-space retry starts another pass.
            while (true)
            {
                int type = defaultType;
                if (!silent)
                {
                    context.WriteLine();
                    context.WriteLine(LocalizationManager.GetString("InstallTypeStep_Header"), ConsoleColor.Cyan);
                    context.WriteLine(LocalizationManager.GetString("InstallTypeStep_Description"));
                    context.WriteLine($"  1) {LocalizationManager.GetString("InstallTypeStep_LocalLabel")} - {LocalizationManager.GetString("InstallTypeStep_LocalDesc")}");
                    context.WriteLine($"  2) {LocalizationManager.GetString("InstallTypeStep_SystemLabel")} - {LocalizationManager.GetString("InstallTypeStep_SystemDesc")}");
                    // Asks again until the answer is 1 or 2.
                    do
                    {
                        type = context.PromptInt(LocalizationManager.GetString("InstallTypeStep_Title"), defaultType);
                    }
                    while (type != 1 && type != 2);
                }

                string path = type == 1 ? localPath : systemPath;
                if (!silent)
                {
                    // A custom path is asked for only when allowed. A silent run keeps the default
                    // path and prints nothing.
                    path = allowCustom ? PromptPath(context, path) : path;
                    context.WriteLine(LocalizationManager.GetString("InstallTypeStep_DefaultLocationInfo", path));
                }

                // A shortcut default comes from a saved context value that bool.TryParse accepts,
                // else from the config entry's Default, else true.
                bool desktop = DefaultShortcut(ctx, ContextDataKeys.ShortcutDesktop, config?.Shortcut?.Desktop);
                bool startMenu = DefaultShortcut(ctx, ContextDataKeys.ShortcutStartMenu, config?.Shortcut?.Menu);
                if (!silent && showDesktop)
                {
                    desktop = context.PromptYesNo(LocalizationManager.GetString("InstallTypeStep_DesktopShortcut"), desktop);
                }

                if (!silent && showStartMenu)
                {
                    startMenu = context.PromptYesNo(LocalizationManager.GetString("InstallTypeStep_StartMenuShortcut"), startMenu);
                }

                string? spaceError = CheckDiskSpace(step, config, resolver, path, silent, context);
                if (spaceError != null)
                {
                    var dialog = ctx.GetService<IDialogService>();
                    // An interactive retry repeats the loop. Declining, or having no dialog
                    // service, cancels the step. A silent run writes the error and cancels.
                    if (!silent && dialog != null && dialog.ShowRetry(spaceError, LocalizationManager.GetString("InstallTypeStep_ErrorNotEnoughSpaceTitle")))
                    {
                        continue;
                    }

                    if (silent)
                    {
                        context.WriteError(spaceError);
                    }

                    step.RaiseCanceled();
                    return Task.CompletedTask;
                }

                // Shortcut flags are stored as "true" or "false" only for the shortcuts that were
                // offered.
                ctx.InstallationPath = path;
                ctx.Data[ContextDataKeys.InstallationType] = type == 1 ? "local" : "system";
                if (showDesktop)
                    ctx.Data[ContextDataKeys.ShortcutDesktop] = desktop.ToString().ToLowerInvariant();
                if (showStartMenu)
                    ctx.Data[ContextDataKeys.ShortcutStartMenu] = startMenu.ToString().ToLowerInvariant();
                step.RaiseNext();
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Checks key, then altKey. A value that cannot be converted leaves the fallback unchanged.
        /// </summary>
        private static bool ReadFlag(IDictionary<string, object>? properties, bool value, string key, string altKey)
        {
            if (properties != null && (properties.TryGetValue(key, out var raw) || properties.TryGetValue(altKey, out raw)))
            {
                try { value = Convert.ToBoolean(raw); } catch { }
            }

            return value;
        }

        private static bool DefaultShortcut(IInstallerContext ctx, string key, ShortcutEntry? entry)
        {
            return ctx.Data.TryGetValue(key, out var saved) && bool.TryParse(saved, out bool value)
                ? value
                : entry?.Default ?? true;
        }

        /// <summary>Asks until the folder is neither empty nor a drive root.</summary>
        private static string PromptPath(IConsoleContext context, string defaultPath)
        {
            while (true)
            {
                // Input is trimmed. Blank input or a drive root gives a warning and another
                // prompt.
                var path = context.Prompt(LocalizationManager.GetString("InstallTypeStep_PathLabel"), defaultPath).Trim();
                if (string.IsNullOrWhiteSpace(path))
                {
                    context.WriteWarning(LocalizationManager.GetString("DefaultStep_PathEmptyMessage"));
                }
                else if (PathService.IsRootDirectory(path))
                {
                    context.WriteWarning(LocalizationManager.GetString("InstallTypeStep_ErrorRootDirectory"));
                }
                else
                {
                    return path;
                }
            }
        }

        /// <summary>
        /// Prints the space line and returns the not-enough-space message, or null when the
        /// space suffices, is unknown, or cannot be checked.
        /// </summary>
        private static string? CheckDiskSpace(InstallTypeStep step, InstallerConfig? config, IPathVariableResolver resolver, string path, bool silent, IConsoleContext context)
        {
            try
            {
                var fs = step.Context.GetService<IFileSystem>();
                // A RequiredSpace of zero or less triggers calculation from the config. Missing
                // external sizes mark the figure as an estimate with "~".
                long required = config?.Installation?.RequiredSpace ?? 0;
                bool isEstimate = false;
                if (required <= 0 && config != null)
                {
                    var result = InstallSizeCalculator.Calculate(step.Context, config, fs, resolver, step.Context.GetService<ILogger>());
                    required = result.TotalBytes;
                    isEstimate = result.HasMissingExternal;
                }

                // -1 means the free space is unknown, either because no file system service exists
                // or because it reports so. It is shown as "---".
                long free = fs?.GetAvailableFreeSpace(path) ?? -1;
                string requiredText = (isEstimate ? "~" : string.Empty) + PathService.FormatBytes(required);
                string freeText = free >= 0 ? PathService.FormatBytes(free) : "---";
                if (!silent)
                {
                    context.WriteMuted(LocalizationManager.GetString("InstallTypeStep_DiskSpace", requiredText, freeText));
                }

                // Fails only when both figures are known and free space is smaller, for example
                // 500 MB required with 200 MB free.
                if (free >= 0 && required > 0 && free < required)
                {
                    return LocalizationManager.GetString("InstallTypeStep_ErrorNotEnoughSpace", PathService.FormatBytes(required), freeText);
                }
            }
            catch
            {
                // As in the window installer: a failed check lets the user proceed.
            }

            return null;
        }
    }
}
