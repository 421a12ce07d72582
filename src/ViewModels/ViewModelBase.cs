/*
 * Common base that gives view models ReactiveUI change notification through ReactiveObject.
 */
using ReactiveUI;

namespace Cynero.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
