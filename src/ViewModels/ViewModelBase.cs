/*
 * Base class for view models, adding nothing to ObservableObject.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolnoLix.ViewModels;

public abstract class ViewModelBase : ObservableObject;
