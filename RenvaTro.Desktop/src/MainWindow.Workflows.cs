/*
 * Relays workflow snapshots and catalog-planning progress to the window. Both handlers may be
 * called off the UI thread, so each runs its presenting step at once when already on the
 * dispatcher thread and otherwise queues it there. That step drops updates that no longer belong
 * to the window's current run, view or account.
 */
using System;
using System.Windows;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// Binds a workflow run to this window; snapshots of any other run are ignored.
    /// </summary>
    private sealed class WorkflowBinding
    {
        public MainWindow window;
        public WorkflowRunner runner;

        /// <summary>Only timeline messages for this chat may reach this panel.</summary>
        internal bool IsUserMessage(LocalChatEntry message) =>
            message.TaskId == window._taskChatId && message.Role == "user";

        internal bool IsAssistantMessage(LocalChatEntry message) =>
            message.TaskId == window._taskChatId && message.Role == "assistant";

        /// <summary>
        /// The closed and current-runner checks run inside Present when it executes, so a snapshot
        /// queued before the run was replaced or the window closed is still discarded.
        /// </summary>
        internal void OnWorkflowSnapshot(WorkflowSnapshot snapshot)
        {
            void Present()
            {
                if (!window._closed && window._workflowRunner == runner)
                    window.PresentWorkflow(snapshot);
            }
            if (window.Dispatcher.CheckAccess())
            {
                Present();
                return;
            }
            window.Dispatcher.BeginInvoke(new Action(Present));
        }
    }

    private sealed class CatalogPlanningProgress
    {
        public MainWindow window;
        /// <summary>
        /// Captured when planning starts; Present drops progress once the conversation view or
        /// account generation has moved on, and a null account generation matches only while the
        /// window has no account.
        /// </summary>
        public long viewGeneration;
        public long? accountGeneration;
        public int lastStage;

        internal void OnCatalogPlanningProgress(PlanningActivity activity)
        {
            void Present()
            {
                if (window._closed || !window._planning || viewGeneration != window._conversationViewGeneration
                    || accountGeneration != window._account?.Snapshot.Generation) return;
                // A stage of 0 keeps the last positive stage, so stages 2 and then 0 still show
                // stage 2.
                if (activity.Stage > 0) lastStage = activity.Stage;
                window.ShowCompactTask(new CompactTaskState(CompactTaskKind.Planning, activity.Title,
                    activity.Summary, activity.Summary, true, null, false, null, null, false, false,
                    null, 0, 0, lastStage, false), true);
            }
            if (window.Dispatcher.CheckAccess())
            {
                Present();
                return;
            }
            window.Dispatcher.BeginInvoke(new Action(Present));
        }
    }
}
