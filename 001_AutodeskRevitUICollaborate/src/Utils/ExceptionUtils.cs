/*
 * All overloads of CommonExceptionProcessed end in the one taking an exception and a showDialog
 * flag. That overload journals the failure, picks a message by the exception's type and shows it
 * through ShowFailedCollaborationError. A true result means the failure was dealt with here; false
 * leaves it to the caller.
 */
using System;
using System.Net;
using System.Net.Http;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Collaborate;

namespace Autodesk.Revit.UI.Collaborate.Utils
{
    /// <summary>
    /// Shared handling of failures: known failures (a cancel, a lost connection, a refused
    /// request) are journaled and shown with their own message; others are journaled only and left
    /// to the caller.
    /// </summary>
    public static class ExceptionUtils
    {
        public static void ShowFailedCollaborationError()
        {
            // Empty strings make the two-argument overload fall back to the general title and
            // message.
            ShowFailedCollaborationError(string.Empty, string.Empty);
        }

        /// <summary>Shows the failure; an empty title or message takes the general one.</summary>
        public static void ShowFailedCollaborationError(string title, string message)
        {
            TaskDialogUtils.showTaskDialog(
                string.IsNullOrEmpty(title) ? CollaborateUIRes.CollaborationFailedTitle : title,
                string.IsNullOrEmpty(message) ? CollaborateUIRes.CollaborationFailedMessage : message,
                "", TaskDialogCommonButtons.Ok, TaskDialogResult.Ok);
        }

        public static bool CommonExceptionProcessed(Exception exception)
        {
            // Shows the dialog for a known failure by default.
            return CommonExceptionProcessed(exception, true);
        }

        public static bool CommonExceptionProcessed(Application application, Exception exception, bool showDialog)
        {
            return CommonExceptionProcessed(exception, showDialog);
        }

        /// <summary>True when the failure is a known one and was dealt with here.</summary>
        public static bool CommonExceptionProcessed(Exception exception, bool showDialog)
        {
            // Unwraps nested AggregateExceptions, such as those from waited tasks, down to their
            // first inner exception. An AggregateException around a WebException is therefore
            // treated as a lost connection.
            while (exception is AggregateException && exception.InnerException != null)
            {
                exception = exception.InnerException;
            }
            // Journaled before any check, so known and unknown failures alike are recorded.
            CollaborateUtils.JournalCollaborationException("ExceptionUtils.CommonExceptionProcessed", "", exception);
            if (exception is Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A cancel counts as handled and shows no dialog.
                return true;
            }
            string message = null;
            // WebException derives from InvalidOperationException. This test must stay ahead of
            // the login check below, or a lost connection could be shown as a sign-in failure.
            if (exception is WebException || exception is HttpRequestException)
            {
                message = CollaborateUIRes.NoConnection;
            }
            else if (exception is UnauthorizedAccessException)
            {
                message = CollaborateUIRes.Http403Forbidden;
            }
            else if (exception is TimeoutException)
            {
                message = CollaborateUIRes.Http503ServiceUnavailable;
            }
            else if (exception is InvalidOperationException && !ManageSSO.isLoginValid())
            {
                // This dialog shows even when showDialog is false. With a valid login, an
                // InvalidOperationException counts as unknown and gives false.
                TaskDialogUtils.showTaskDialog(CollaborateUIRes.UnauthenticatedUserTitle, CollaborateUIRes.UnauthenticatedUserMessage, "",
                    TaskDialogCommonButtons.Ok, TaskDialogResult.Ok);
                return true;
            }
            if (message == null)
            {
                return false;
            }
            if (showDialog)
            {
                ShowFailedCollaborationError(CollaborateUIRes.CollaborationFailedTitle, message);
            }
            return true;
        }
    }
}
