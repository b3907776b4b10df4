/*
 * Runs an operation on a thread-pool task while the calling thread shows the wait cursor and
 * advances the main window's status-bar progress. Progress either follows a callback reporting 0
 * to 100 or, without one, steps once per interval and restarts after 100 steps. The calling thread
 * polls in a loop until the task ends and then clears the bar. An exception from the operation is
 * rethrown on the calling thread with its original stack trace, and the cursor and bar are
 * released in finally either way.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using WelbeTor;

namespace WELBETOR.Plugins.PointCloud
{
    internal static class ProgressWrapper
    {
        public static T ExecuteWithProgress<T>(Func<T> operation, Func<double> progressCallback = null, string progressMessage = null, int updateIntervalMs = 100)
        {
            if (string.IsNullOrEmpty(progressMessage))
                progressMessage = Properties.Resources.IDS_Progress_DefaultMessage;

            // Both are written by the worker task and read here only after the task has finished.
            T result = default(T);
            Exception operationException = null;
            int lastProgressValue = 0; // Отслеживаем последнее установленное значение прогресса

            var mainWindow = Application.ActiveMainWindow;
            var statusBar = mainWindow?.StatusBar;

            try
            {
                // Начинаем ожидание
                if (mainWindow != null)
                    mainWindow.StartWaitCursor();

                // Инициализируем прогресс-бар
                if (statusBar != null)
                {
                    statusBar.StartProgress(100, 1);
                    statusBar.Prompt = progressMessage;
                    // The bar stays locked between ticks; each step below unlocks it, steps and
                    // locks it again.
                    statusBar.LockProgress();
                }

                // Запускаем операцию в фоновом потоке
                var task = Task.Run(() =>
                {
                    try
                    {
                        result = operation();
                    }
                    catch (Exception ex)
                    {
                        // Stored rather than left in the task, since an unhandled one would
                        // surface from task.Wait wrapped in an AggregateException.
                        operationException = ex;
                    }
                });

                // Обновляем прогресс в основном потоке
                if (statusBar != null)
                {
                    var lastUpdateTime = DateTime.Now;

                    // Busy-polls with no sleep, so the calling thread stays occupied until the
                    // task ends; the bar is touched only once updateIntervalMs has passed.
                    while (!task.IsCompleted)
                    {
                        var currentTime = DateTime.Now;
                        if ((currentTime - lastUpdateTime).TotalMilliseconds >= updateIntervalMs)
                        {
                            // Progress errors, including a throwing callback, are swallowed so
                            // they cannot end the wait early or hide the operation's own result.
                            try
                            {
                                if (progressCallback != null)
                                {
                                    // Используем функцию для получения прогресса (0-100)
                                    double progressValue = progressCallback();
                                    // Clamping and rounding: 150 becomes 100, -5 becomes 0, and
                                    // 42.5 becomes 42 because Math.Round rounds halves to even.
                                    if (progressValue < 0) progressValue = 0;
                                    if (progressValue > 100) progressValue = 100;
                                    // A value at or below lastProgressValue draws nothing, so the
                                    // bar never moves backwards.
                                    int targetProgress = (int)Math.Round(progressValue);

                                    // Обновляем только если прогресс увеличился
                                    int stepsNeeded = targetProgress - lastProgressValue;
                                    // At most 10 steps per tick, and lastProgressValue records only
                                    // the steps drawn. For example, a jump from 0 to 35 draws 10
                                    // steps and stores 10; later ticks draw the rest.
                                    if (stepsNeeded > 0)
                                    {
                                        // Делаем несколько шагов до достижения целевого значения (максимум 10 за раз)
                                        for (int i = 0; i < stepsNeeded && i < 10; i++)
                                        {
                                            statusBar.UnlockProgress();
                                            statusBar.StepProgress();
                                            statusBar.LockProgress();
                                        }
                                        lastProgressValue = Math.Min(lastProgressValue + Math.Min(stepsNeeded, 10), 100);
                                    }
                                }
                                else
                                {
                                    // Используем равномерный прогресс (если callback не предоставлен)
                                    statusBar.UnlockProgress();
                                    statusBar.StepProgress();
                                    statusBar.LockProgress();

                                    // Without a callback the bar fills one step per interval. At
                                    // the default 100 ms it reaches 100 after about ten seconds,
                                    // then ends and restarts with the same prompt, so long
                                    // operations cycle.
                                    lastProgressValue++;
                                    if (lastProgressValue >= 100)
                                    {
                                        statusBar.UnlockProgress();
                                        statusBar.EndProgress();
                                        statusBar.StartProgress(100, 1);
                                        statusBar.Prompt = progressMessage;
                                        statusBar.LockProgress();
                                        lastProgressValue = 0;
                                    }
                                }
                            }
                            catch
                            {
                                // Игнорируем ошибки в обновлении прогресса
                            }

                            lastUpdateTime = currentTime;
                        }
                    }

                    // Ждем завершения задачи
                    task.Wait();

                    // Завершаем прогресс
                    try
                    {
                        // Normal completion clears the bar here; EndProgress is called again in
                        // finally, with errors ignored, for paths that throw before reaching this
                        // block.
                        statusBar.UnlockProgress();
                        statusBar.Prompt = "";
                        statusBar.EndProgress();
                    }
                    catch
                    {
                        // Игнорируем ошибки при завершении прогресса
                    }
                }
                else
                {
                    // Просто ждем задачу без прогресс-бара
                    task.Wait();
                }

                // Перебрасываем исключение, если оно было
                if (operationException != null)
                    ExceptionDispatchInfo.Capture(operationException).Throw();
            }
            finally
            {
                // Runs also after the rethrow above, so the wait cursor ends on every path that
                // started it.
                if (mainWindow != null)
                    mainWindow.EndWaitCursor();

                if (statusBar != null)
                {
                    try
                    {
                        statusBar.EndProgress();
                    }
                    catch
                    {
                        // Игнорируем ошибки при завершении
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps the action as a function returning null so both overloads share one
        /// implementation.
        /// </summary>
        public static void ExecuteWithProgress(Action operation, Func<double> progressCallback = null, string progressMessage = null, int updateIntervalMs = 100)
        {
            if (string.IsNullOrEmpty(progressMessage))
                progressMessage = Properties.Resources.IDS_Progress_DefaultMessage;

            ExecuteWithProgress<object>(() =>
            {
                operation();
                return null;
            }, progressCallback, progressMessage, updateIntervalMs);
        }
    }
}
