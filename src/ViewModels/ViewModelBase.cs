using CommunityToolkit.Mvvm.ComponentModel;

namespace Agent.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
