/*
 * Turns Storyboard.Begin into an awaitable Task that completes when the storyboard's Completed
 * event fires. A null storyboard gives a faulted task instead of throwing at the call.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media.Animation;

namespace SolVe_Desktop
{
    public static class StoryboardExtensions
    {
        public static Task BeginAsync(this Storyboard storyboard)
        {
            var tcs = new TaskCompletionSource<bool>();

            EventHandler onComplete = null;
            if (storyboard == null)
                tcs.SetException(new ArgumentNullException());
            else
            {
                onComplete = (s, e) =>
                {
                    // Unsubscribing first keeps later runs of the same storyboard from calling
                    // SetResult again, which would throw on an already completed task.
                    storyboard.Completed -= onComplete;
                    tcs.SetResult(true);
                };

                storyboard.Completed += onComplete;
                storyboard.Begin();
            }

            return tcs.Task;
        }
    }
}
