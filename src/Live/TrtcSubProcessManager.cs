/*
 * Starts and tracks the helper process that publishes the screen. StartSubProcess writes the start
 * argument to a text file in the current process log folder. It then launches the helper
 * executable that sits beside this assembly, passing that file's path as its one argument, and
 * watches for the process to exit. The exit handler logs the exit code and clears the tracked
 * process, so a later start launches a new helper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using HybridClass.Models;
using HybridClass.Models.EventArgs;
using HybridClass.Models.Utils;
using Newtonsoft.Json;

namespace HybridClass.Core.Live;

/// <summary>
///     辅助进程管理
/// </summary>
internal class TrtcSubProcessManager
{
    #region Fields

    /// <summary>
    /// The executable's base name; GetSubProcessExe appends .exe.
    /// </summary>
    private const string SubProcessName = "HybridClass.TRTCScreenLive";
    /// <summary>
    /// Every start writes to this same file name, overwriting the previous arguments.
    /// </summary>
    private const string StartFileName = "StartArgs.txt";

    #endregion

    #region Properties

    /// <summary>
    /// Set by StartSubProcess and cleared in ProcessOnExited. Non-null and not exited means a
    /// helper is running.
    /// </summary>
    private Process? _process;

    #endregion

    #region Method

    /// <summary>
    /// 获取启动参数储存文件
    /// </summary>
    /// <returns></returns>
    private static string GetStartFilePath()
    {
        return Path.Combine(HybridClassPath.GetCurrentProcessLogFolder(),StartFileName);
    }

    /// <summary>
    ///     获取子进程的完整路径
    /// </summary>
    /// <returns></returns>
    private static string GetSubProcessExe()
    {
        var assemblyLocation = Assembly.GetExecutingAssembly().Location;
        // The helper executable is expected in the same folder as the executing assembly.
        return Path.Combine(Path.GetDirectoryName(assemblyLocation)!, $"{SubProcessName}.exe");
    }

    public void StartSubProcess(string startArgument)
    {
        // Returns before writing the file while a helper is running, so new arguments are ignored
        // until it exits.
        if(_process is {HasExited:false}) return;

        // 启动参数改为写 txt 文件
        var path = GetSubProcessExe();
        var argPath = GetStartFilePath();
        // The arguments travel through a UTF-8 file, not the command line; only the file path is
        // passed.
        File.WriteAllText(argPath, startArgument, Encoding.UTF8);
        var startInfo = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes the entry as needed, so a path containing spaces still arrives as
        // one argument.
        startInfo.ArgumentList.Add(argPath);
        _process = new Process { StartInfo = startInfo };
        // Without this, Process does not raise Exited.
        _process.EnableRaisingEvents = true;
        _process.Exited += ProcessOnExited;
        // Exceptions from Start propagate to the caller; in TrtcLiveProvider that faults the
        // StartPushAsync task.
        _process.Start();
    }

    private void ProcessOnExited(object? sender, System.EventArgs e)
    {
        if (sender is Process process)
        {
            // The handler is removed before the process object is disposed below.
            process.Exited -= ProcessOnExited;
            // A nonzero exit code is logged as an error; either way _process is cleared, unless a
            // restart has already replaced it, so the next start launches a new process.
            if (process.ExitCode == 0)
            {
                Log.Message($"屏幕推流辅助进程已退出! {process.ExitCode}");
            }
            else
            {
                Log.Error($"屏幕推流辅助进程异常退出! {process.ExitCode}");
            }
            Interlocked.CompareExchange(ref _process, null, process);
            process.Dispose();
        }
    }

    #endregion
}
