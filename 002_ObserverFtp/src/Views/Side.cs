/*
 * Two-value marker that tells the local side from the remote side.
 */
namespace ObserverFtp.Views;

public enum Side { Local, Remote }
