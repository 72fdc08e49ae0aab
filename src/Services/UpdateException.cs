/*
 * A failure carrying only a message, which the form shows as status text.
 */
namespace VelnoBex.Launcher.Services;

public sealed class UpdateException(string message) : Exception(message);
