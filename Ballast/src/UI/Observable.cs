using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Ballast.UI;

/// <summary>The base of every view model: tells bindings when a property changed.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and raises its name; returns whether it changed.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    /// <summary>No name, or an empty one, tells bindings that every property changed.</summary>
    protected void Raise(string? name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name ?? string.Empty));
}

/// <summary>A button's action, asked again whether it can run whenever WPF requeries commands.</summary>
public sealed class Command : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public Command(Action execute, Func<object?, bool>? canExecute = null)
        : this(_ => execute(), canExecute) { }

    /// <summary>For a button that hands its own item, such as a thumbnail, as the parameter.</summary>
    public Command(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) _execute(parameter);
    }
}

/// <summary>Brings a bound collection in line with fresh models while keeping the rows that stay.</summary>
public static class CollectionSync
{
    /// <summary>
    /// Rows whose key is gone are removed, new ones created, kept ones updated, and all moved
    /// into the models' order, so a list redraws only what changed.
    /// </summary>
    public static void Sync<TModel, TRow, TKey>(ObservableCollection<TRow> target, IEnumerable<TModel> source,
        Func<TModel, TKey> modelKey, Func<TRow, TKey> rowKey, Func<TModel, TRow> create, Action<TRow, TModel> update)
        where TKey : notnull
    {
        var models = source.ToList();
        var wanted = models.Select(modelKey).ToHashSet();
        for (var i = target.Count - 1; i >= 0; i--)
            if (!wanted.Contains(rowKey(target[i]))) target.RemoveAt(i);

        var existing = new Dictionary<TKey, TRow>();
        foreach (var row in target) existing.TryAdd(rowKey(row), row);

        for (var index = 0; index < models.Count; index++)
        {
            var model = models[index];
            if (existing.TryGetValue(modelKey(model), out var row))
            {
                update(row, model);
                var at = target.IndexOf(row);
                if (at != index) target.Move(at, index);
            }
            else
            {
                target.Insert(index, create(model));
            }
        }
    }
}
