/*
 * Callback type reporting a stage name, percentage and count.
 */
namespace Syvonex.Setup
{
    internal delegate void ProgressHandler(string stage, int percent, int count);
}
