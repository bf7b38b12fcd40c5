/*
 * Names the two ways a transfer can go: up or down.
 */
namespace ObserverFtp.Core.Transfers;

public enum TransferDirection
{
    Upload,
    Download,
}
