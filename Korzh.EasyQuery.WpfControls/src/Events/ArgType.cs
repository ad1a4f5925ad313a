/*
 * Defines ArgType, which has two members: Source and Target.
 */
namespace Korzh.EasyQuery.WpfControls.Events {
    public enum ArgType {
        Source,
        Target
    }
}
