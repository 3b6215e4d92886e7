using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using TMPro;

/// <summary>
/// Relaunches a built game with one -force-* graphics argument and quits the current process. In
/// the Editor it only reports.
/// </summary>
public class GraphicsApiSwitcher : MonoBehaviour
{
    public TMP_Text currentApiText;      // сюда пишем текущий API
    public TMP_Text infoText;            // сюда инфо о результатах ограничений

    [Tooltip("Показывать также активный -force-* аргумент (если есть)")]
    public bool showForcedArg = true;

    private void Start()
    {
        ShowDefaultApiInfo();
    }

    /// Кнопка: перезапуск c -force-d3d11
    public void SwitchToOpenGLES2()
    {
        RestartWithArgs(GraphicsDeviceType.Direct3D11);
    }

    /// Кнопка: перезапуск c -force-vulkan
    public void OnClick_SwitchToVulkan()
    {
        RestartWithArgs(GraphicsDeviceType.Vulkan);
    }

    /// Кнопка: перезапуск c -force-d3d12
    public void OnClick_SwitchToDX12()
    {
        RestartWithArgs(GraphicsDeviceType.Direct3D12);
    }


    // Получаем путь к исполняемому файлу игры (надёжный вариант)
    private static string GetExePath()
    {
        try
        {
            var argv = Environment.GetCommandLineArgs();
            // argv[0] is used only if it resolves to an existing file. Otherwise the folder-based
            // lookup below runs.
            if (argv != null && argv.Length > 0 && !string.IsNullOrWhiteSpace(argv[0]))
            {
                string exe = argv[0];
                // Иногда приходят относительные пути — нормализуем
                try { exe = Path.GetFullPath(exe); } catch { /* ignore */ }
                if (File.Exists(exe)) return exe;
            }
        }
        catch { /* ignore and fallback */ }

        // Фоллбэк: собираем "ProductName.exe" из каталога данных Unity или ищем единственный *.exe в родительской папке
        try
        {
            string dataPath = Application.dataPath; // .../<Game>_Data
            if (!string.IsNullOrWhiteSpace(dataPath))
            {
                var root = Directory.GetParent(dataPath)?.FullName; // папка игры
                if (!string.IsNullOrWhiteSpace(root))
                {
                    // Сначала попытка <Product>.exe
                    string candidate = Path.Combine(root, Application.productName + ".exe");
                    if (File.Exists(candidate)) return candidate;

                    // Затем единственный *.exe, если такой один
                    var exes = Directory.GetFiles(root, "*.exe");
                    // With zero or several .exe files there is no safe choice, so the lookup falls
                    // through to null.
                    if (exes.Length == 1) return exes[0];
                }
            }
        }
        catch { /* ignore */ }

        // A null path makes RelaunchProcess log an error and return without quitting.
        return null;
    }

    /// Кнопка: фоллбэк.
    /// Удаляет предыдущие -force-* аргументы,
    /// затем стартует exe уже без -force-* и закрывает игру.
    public void RelaunchDefault()
    {
        RelaunchProcess(null);
    }

    // =====================================================================
    // Внутренняя логика
    // =====================================================================

    /// <summary>
    /// Проверяет редкие edge-кейсы, затем выбирает -force-* аргумент для целевого API
    /// и перезапускает игру с ним.
    /// </summary>
    private void RestartWithArgs(GraphicsDeviceType target)
    {
        // Не спамим перезапуском в Editor.
        if (Application.isEditor)
        {
            if (infoText != null) infoText.text = "Перезапуск доступен только в билде. В Editor просто показываю.";
            UnityEngine.Debug.LogWarning("RestartWithArgs: запуск из Unity Editor — перезапуск процесса не выполняю.");
            return;
        }

        var current = SystemInfo.graphicsDeviceType;
        UnityEngine.Debug.Log($"RestartWithArgs: текущий={current}, выбран={target}");

        // Choosing the API already in use does not restart; it only refreshes the text.
        if (current == target)
        {
            if (infoText != null) infoText.text = Localization.StringTable.est();
            ShowDefaultApiInfo();
            return;
        }

        // ВАЖНО: превращаем enum в ЯВНЫЙ аргумент запуска игры
        string forcedArg; // null = перезапуск без -force-* аргумента
        switch (target)
        {
            case GraphicsDeviceType.Vulkan: forcedArg = "-force-vulkan"; break;
            case GraphicsDeviceType.Direct3D11: forcedArg = "-force-d3d11"; break;
            case GraphicsDeviceType.Direct3D12: forcedArg = "-force-d3d12"; break;
            default: forcedArg = null; break;
        }

        RelaunchProcess(forcedArg);
    }

    /// <summary>
    /// 1) формирует новую командную строку без служебных -force-* и добавляет целевой аргумент;
    /// 2) стартует игру заново с обновлёнными аргументами;
    /// 3) закрывает текущий процесс (Application.Quit()).
    /// </summary>
    private void RelaunchProcess(string forcedArg)
    {
        string exePath = GetExePath();
        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
        {
            UnityEngine.Debug.LogError(Localization.StringTable.esa() + exePath + Localization.StringTable.esb());
            if (infoText != null) infoText.text = Localization.StringTable.esc();
            return;
        }

        // Готовим новую строку аргументов без служебных -force-*, чтобы не плодить конфликты
        // Первый аргумент — путь к exe, его пропускаем.
        string[] newArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();
        // Comparison is case-insensitive, so "-Force-Vulkan" is removed too. Only whole-argument
        // matches are removed. Stripping old flags before appending leaves at most one forced
        // argument.
        newArgs = newArgs
            .Where(a =>
            {
                string x = a.ToLowerInvariant();
                // фильтруем ровно наши служебные force-*
                return x != "-force-vulkan"
                    && x != "-force-d3d12"
                    && x != "-force-d3d11"
                    && x != Localization.StringTable.eqq()
                    && x != Localization.StringTable.eqr();
            })
            .ToArray();
        if (!string.IsNullOrWhiteSpace(forcedArg))
        {
            // The forced argument always goes last, after the kept user arguments.
            newArgs = newArgs.Concat(new[] { forcedArg }).ToArray();
        }
        string cmdLine = BuildCommandLine(newArgs);

        UnityEngine.Debug.Log(Localization.StringTable.esd() + exePath + Localization.StringTable.ese() + cmdLine);

        try
        {
            // Стартуем игру заново
            var psi = new ProcessStartInfo
            {
                FileName = exePath,              // обязательно
                Arguments = cmdLine,             // новый набор аргументов
                WorkingDirectory = Path.GetDirectoryName(exePath),
                UseShellExecute = true
            };

            // Quit is reached only if Start does not throw. On failure the current session stays
            // open and shows the error text.
            Process.Start(psi);

            // закрыть текущую сессию
            Application.Quit();
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("RestartWithArgs: Не удалось перезапустить процесс: " + e);
            if (infoText != null) infoText.text = "Ошибка перезапуска. Закрой игру и запусти вручную.";
        }
    }

    // =====================================================================
    // Вспомогательные функции чтения аргументов и подготовки новой командной строки
    // =====================================================================

    /// Ищет среди аргументов запуска активный -force-* аргумент.
    private static string GetForcedFromArgs()
    {
        try
        {
            // The first matching flag in command-line order wins, even if later ones differ.
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                string x = arg.ToLowerInvariant();
                if (x == "-force-vulkan") return Localization.StringTable.esn();
                if (x == "-force-d3d12") return Localization.StringTable.eso();
                if (x == "-force-d3d11") return Localization.StringTable.esp();
            }
        }
        catch { /* ignore */ }

        return null;
    }

    /// Строит корректную строку командной строки из массива аргументов с правильным экранированием.
    private static string BuildCommandLine(string[] args)
    {
        // Простое экранирование по правилам Windows: без кавычек значение без пробелов; с пробелами — окружаем кавычками.
        var sb = new StringBuilder();
        foreach (var a in args)
        {
            // Null and empty arguments are dropped, so an intentional empty argument is not passed
            // on.
            if (string.IsNullOrEmpty(a)) continue;
            if (sb.Length > 0) sb.Append(' ');

            // Если в аргументе есть пробел/таб/кавычки — экранируем его
            if (a.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0)
            {
                // Only arguments containing a space, tab or quote get wrapped. For example, my
                // save becomes "my save", and a"b becomes "a\"b".
                sb.Append('"').Append(a.Replace("\"", "\\\"")).Append('"');
            }
            else
            {
                sb.Append(a);
            }
        }
        return sb.ToString();
    }

    public void ShowDefaultApiInfo()
    {
        var api = SystemInfo.graphicsDeviceType;
        string extra = !string.IsNullOrEmpty(showForcedArg ? GetForcedFromArgs() : null) ? Localization.StringTable.hf() : Localization.StringTable.hf();

        if (currentApiText != null)
        {
            currentApiText.text = string.Format(Localization.StringTable.eqw(), api, extra);
        }

        if (infoText != null)
        {
            infoText.text = ""
                + "OpenGL ES 3 — поставляется с Unity‑драйвером GLES даже на Android. "
                + "Частичный mrt/instancing, без compute‑шейдеров.";
        }
    }
}
