/*
 * Lets callers read and write the ValueState tied to a Change.
 */
namespace GameloopFix;

public interface IChangeHost
{
    ValueState Read(Change c);
    void Write(Change c, ValueState value);
}
