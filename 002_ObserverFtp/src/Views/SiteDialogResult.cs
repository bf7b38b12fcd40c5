/*
 * Lists how the site dialog can end: cancelled, saved, saved-and-connect, or deleted.
 */
using Microsoft.UI.Xaml.Controls;

namespace ObserverFtp.Views;

public enum SiteDialogResult { Cancelled, Saved, SaveAndConnect, Deleted }
