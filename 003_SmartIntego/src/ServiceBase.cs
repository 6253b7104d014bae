/*
 * Abstract base type with no members; subclasses supply every behavior.
 */
namespace SmartIntego
{
    public abstract class ServiceBase
    {
        protected ServiceBase() { }
    }
}
