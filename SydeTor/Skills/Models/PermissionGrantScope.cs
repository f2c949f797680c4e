namespace SydeTor.Skills.Models;

/// <summary>How far a permission answer reaches.</summary>
public enum PermissionGrantScope
{
    Once,
    ThisAction,
}
