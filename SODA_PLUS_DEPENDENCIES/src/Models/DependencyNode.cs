/*
 * A bindable node of a dependency tree whose setters raise PropertyChanged only when the stored
 * value actually differs, so bound views refresh without redundant notifications. Text getters
 * replace empty values with bracketed placeholders, and DisplayName falls back to combining Name
 * and Type, so a node always has some label. Parent and Children are independent: callers must set
 * both sides of a link themselves.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SODA_PLUS_DEPENDENCIES.Models;

public class DependencyNode : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string _fullName = string.Empty;
    private string _type = string.Empty;
    private string _schema = string.Empty;
    private string _displayName = string.Empty;
    private bool _isCrossDb;
    private bool _isLinkedServer;
    private int _level;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so each setter raises the event under
    /// its own name without a string literal.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public string Name
    {
        // Null assigned through the setter is stored as empty, so this getter never returns null
        // and shows "[Unknown]" instead.
        get => string.IsNullOrEmpty(_name) ? "[Unknown]" : _name;
        set
        {
            if (_name != value)
            {
                _name = value ?? string.Empty;
                OnPropertyChanged();
            }
        }
    }

    public string FullName
    {
        get => string.IsNullOrEmpty(_fullName) ? "[Unknown FullName]" : _fullName;
        set
        {
            if (_fullName != value)
            {
                _fullName = value ?? string.Empty;
                OnPropertyChanged();
            }
        }
    }

    public string Type
    {
        get => string.IsNullOrEmpty(_type) ? "[Unknown Type]" : _type;
        set
        {
            if (_type != value)
            {
                _type = value ?? string.Empty;
                OnPropertyChanged();
            }
        }
    }

    public string Schema
    {
        get => string.IsNullOrEmpty(_schema) ? "[Unknown Schema]" : _schema;
        set
        {
            if (_schema != value)
            {
                _schema = value ?? string.Empty;
                OnPropertyChanged();
            }
        }
    }

    public string DisplayName
    {
        // Example: Name "Orders", Type "Table" and no display name set gives "Orders (Table)";
        // with all three empty it gives "[Unknown] ([Unknown Type])".
        get => string.IsNullOrEmpty(_displayName) ? $"{Name} ({Type})" : _displayName;
        set
        {
            if (_displayName != value)
            {
                _displayName = value ?? string.Empty;
                OnPropertyChanged();
            }
        }
    }

    public bool IsCrossDb
    {
        get => _isCrossDb;
        set
        {
            if (_isCrossDb != value)
            {
                _isCrossDb = value;
                OnPropertyChanged();
            }
        }
    }

    public bool IsLinkedServer
    {
        get => _isLinkedServer;
        set
        {
            if (_isLinkedServer != value)
            {
                _isLinkedServer = value;
                OnPropertyChanged();
            }
        }
    }

    public int Level
    {
        get => _level;
        set
        {
            if (_level != value)
            {
                _level = value;
                OnPropertyChanged();
            }
        }
    }

    public DependencyNode? Parent { get; set; }
    /// <summary>
    /// Get-only, so the instance bound by a view is never swapped; adds and removals notify through
    /// the collection itself.
    /// </summary>
    public ObservableCollection<DependencyNode> Children { get; } = new();
    /// <summary>
    /// Holds extra values by string key; unlike the properties above, changes here raise no
    /// notifications.
    /// </summary>
    public Dictionary<string, object> Properties { get; set; } = new();

    /// <summary>
    /// Lets controls that display an object's string form show the same label as DisplayName.
    /// </summary>
    public override string ToString() => DisplayName;
}
