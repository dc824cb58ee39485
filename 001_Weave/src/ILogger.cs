/*
 * Defines a logging sink that accepts either a message string or an exception.
 */
namespace Weave;

public interface ILogger
{
    void Send(string message);
    void Send(Exception e);
}
