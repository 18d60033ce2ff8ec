/*
 * Checks an ISO path and a configured launcher executable, starts that executable elevated with
 * the ISO as its argument, optionally deletes the ISO afterwards, and can schedule a system
 * restart once the user confirms. Errors are not thrown to callers: each outcome is raised through
 * StatusChanged as a BootStatusEventArgs, and the public methods return a bool. Settings are read
 * from ConfigurationManager.Config on every call, so configuration changes apply from the next
 * call. ExecuteBoot runs the steps in a fixed order: validate, launch, and then delete, only after
 * the launch succeeds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace WindowsPEBooter
{
    public class BootManager
    {
        /// <summary>
        /// Shared with the caller and read on each use rather than copied, so the launch path and
        /// ExecuteBoot both see the current Config.
        /// </summary>
        private readonly ConfigurationManager configManager;

        public BootManager(ConfigurationManager configManager)
        {
            this.configManager = configManager;
        }

        /// <summary>
        /// Handlers run synchronously on whichever thread calls into this class, so a slow handler
        /// delays the boot steps.
        /// </summary>
        public event EventHandler<BootStatusEventArgs> StatusChanged;

        /// <summary>
        /// Returns true only when the launcher process started; a failed ISO deletion afterwards
        /// still leaves the result true.
        /// </summary>
        public bool ExecuteBoot(string isoFilePath)
        {
            try
            {
                // Both paths are validated before any process starts, so a missing file costs no
                // elevation prompt.
                var config = configManager.Config;
                
                // 1. Validate ISO file exists
                if (string.IsNullOrEmpty(isoFilePath) || !File.Exists(isoFilePath))
                {
                    OnStatusChanged(new BootStatusEventArgs 
                    { 
                        Status = "오류", 
                        Message = "ISO 파일을 찾을 수 없습니다.", 
                        IsError = true 
                    });
                    return false;
                }

                // 2. Validate TBWinPE exists
                if (string.IsNullOrEmpty(config.TBWinPEPath) || !File.Exists(config.TBWinPEPath))
                {
                    OnStatusChanged(new BootStatusEventArgs 
                    { 
                        Status = "오류", 
                        Message = "TBWinPE를 찾을 수 없습니다.\n경로: " + config.TBWinPEPath, 
                        IsError = true 
                    });
                    return false;
                }

                OnStatusChanged(new BootStatusEventArgs 
                { 
                    Status = "부팅 준비 중", 
                    Message = "TBWinPE 실행을 준비하고 있습니다..." 
                });

                // 3. Execute TBWinPE
                if (LaunchTBWinPE(config.TBWinPEPath, isoFilePath))
                {
                    OnStatusChanged(new BootStatusEventArgs 
                    { 
                        Status = "부팅 실행됨", 
                        Message = "TBWinPE가 성공적으로 실행되었습니다." 
                    });

                    // 4. Delete ISO file if requested
                    if (config.DeleteAfterBoot)
                    {
                        DeleteISOFile(isoFilePath);
                    }

                    return true;
                }
                else
                {
                    OnStatusChanged(new BootStatusEventArgs 
                    { 
                        Status = "부팅 실패", 
                        Message = "TBWinPE 실행에 실패했습니다.", 
                        IsError = true 
                    });
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged(new BootStatusEventArgs 
                { 
                    Status = "부팅 오류", 
                    Message = "부팅 실행 중 오류가 발생했습니다: " + ex.Message, 
                    IsError = true 
                });
                return false;
            }
        }

        private bool LaunchTBWinPE(string tbWinPEPath, string isoFilePath)
        {
            try
            {
                // UseShellExecute must be true for the "runas" verb to raise the elevation prompt.
                // The ISO path is wrapped in quotes so that a path with spaces reaches the tool as
                // one argument.
                var processInfo = new ProcessStartInfo
                {
                    FileName = tbWinPEPath,
                    Arguments = $"\"{isoFilePath}\"",
                    UseShellExecute = true,
                    Verb = "runas" // Request elevation
                };

                var process = Process.Start(processInfo);
                
                if (process != null)
                {
                    OnStatusChanged(new BootStatusEventArgs 
                    { 
                        Status = "TBWinPE 실행됨", 
                        Message = $"프로세스 ID: {process.Id}" 
                    });

                    // The ISO is deleted after this returns, so the tool must be done with it first.
                    if (configManager.Config.DeleteAfterBoot)
                    {
                        // Blocks the calling thread until the launched tool exits. Without this
                        // wait the ISO could be deleted while the tool still has it open.
                        process.WaitForExit();
                    }
                    process.Dispose();
                    return true;
                }
                else
                {
                    OnStatusChanged(new BootStatusEventArgs 
                    { 
                        Status = "실행 실패", 
                        Message = "프로세스를 시작할 수 없습니다.", 
                        IsError = true 
                    });
                    return false;
                }
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // 1223 is the Win32 cancelled code, raised here when the user declines the
                // elevation prompt. It is reported as a cancellation instead of a generic launch
                // error.
                if (ex.NativeErrorCode == 1223)
                {
                    OnStatusChanged(new BootStatusEventArgs 
                    { 
                        Status = "실행 취소", 
                        Message = "관리자 권한 요청이 취소되었습니다.", 
                        IsError = true 
                    });
                }
                else
                {
                    OnStatusChanged(new BootStatusEventArgs 
                    { 
                        Status = "실행 오류", 
                        Message = "TBWinPE 실행 오류: " + ex.Message, 
                        IsError = true 
                    });
                }
                return false;
            }
            catch (Exception ex)
            {
                OnStatusChanged(new BootStatusEventArgs 
                { 
                    Status = "실행 오류", 
                    Message = "예상치 못한 오류: " + ex.Message, 
                    IsError = true 
                });
                return false;
            }
        }

        /// <summary>
        /// Swallows every failure and reports it as a non-error status, so a locked or already
        /// removed ISO never turns a successful boot into a failure.
        /// </summary>
        private void DeleteISOFile(string isoFilePath)
        {
            try
            {
                // If the file has already disappeared, nothing is deleted and no status is raised.
                if (File.Exists(isoFilePath))
                {
                    File.Delete(isoFilePath);
                    OnStatusChanged(new BootStatusEventArgs 
                    { 
                        Status = "파일 삭제됨", 
                        Message = "ISO 파일이 삭제되었습니다: " + Path.GetFileName(isoFilePath) 
                    });
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged(new BootStatusEventArgs 
                { 
                    Status = "삭제 실패", 
                    Message = "ISO 파일 삭제 실패: " + ex.Message, 
                    IsError = false  // Not critical error
                });
            }
        }

        /// <summary>
        /// Checks only that the configured path points to an existing file, not that the file is
        /// the expected tool.
        /// </summary>
        public bool CheckTBWinPEInstallation()
        {
            var config = configManager.Config;
            return !string.IsNullOrEmpty(config.TBWinPEPath) && File.Exists(config.TBWinPEPath);
        }

        /// <summary>
        /// Candidates are tried in array order, so the first existing file wins. The fixed drive-C
        /// paths are checked before the SpecialFolder-based ones, which can resolve to the same
        /// locations. Returns null when none exist, and the result is not stored in the
        /// configuration.
        /// </summary>
        public string FindTBWinPEPath()
        {
            // Common installation paths
            string[] possiblePaths = {
                @"C:\Program Files\TBWinPE\TBWinPE.exe",
                @"C:\Program Files (x86)\TBWinPE\TBWinPE.exe",
                @"C:\TBWinPE\TBWinPE.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TBWinPE", "TBWinPE.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "TBWinPE", "TBWinPE.exe")
            };

            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }

        public bool RestartSystem()
        {
            try
            {
                // The dialog blocks until answered, so this method is meant to be called from the
                // UI thread.
                var result = MessageBox.Show(
                    "시스템을 재부팅하시겠습니까?\n재부팅 후 Windows PE로 부팅됩니다.",
                    "시스템 재부팅",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (result == DialogResult.Yes)
                {
                    // shutdown /r schedules a restart, /t 10 sets a 10-second delay (matching the
                    // status message), and /c attaches the reason text. It is elevated through the
                    // same "runas" path as the launcher.
                    var processInfo = new ProcessStartInfo
                    {
                        FileName = "shutdown",
                        Arguments = "/r /t 10 /c \"Windows PE 부팅을 위한 재부팅\"",
                        UseShellExecute = true,
                        Verb = "runas"
                    };

                    // The started process is not awaited or checked, so true means only that
                    // shutdown was launched, not that the restart is guaranteed.
                    Process.Start(processInfo);
                    
                    OnStatusChanged(new BootStatusEventArgs 
                    { 
                        Status = "재부팅 중", 
                        Message = "10초 후 시스템이 재부팅됩니다." 
                    });

                    return true;
                }
            }
            catch (Exception ex)
            {
                OnStatusChanged(new BootStatusEventArgs 
                { 
                    Status = "재부팅 오류", 
                    Message = "재부팅 실행 오류: " + ex.Message, 
                    IsError = true 
                });
            }

            // Reached both on an error and when the user answers No, so false does not by itself
            // mean something failed.
            return false;
        }

        /// <summary>
        /// Copies the handler into a null-safe invocation so that raising the event with no
        /// subscribers does nothing.
        /// </summary>
        protected virtual void OnStatusChanged(BootStatusEventArgs e)
        {
            StatusChanged?.Invoke(this, e);
        }
    }

    /// <summary>
    /// Status is a short label and Message the detail text. IsError marks failures, while
    /// informational and non-critical statuses leave it false.
    /// </summary>
    public class BootStatusEventArgs : EventArgs
    {
        public string Status { get; set; }
        public string Message { get; set; }
        public bool IsError { get; set; }
    }
}
