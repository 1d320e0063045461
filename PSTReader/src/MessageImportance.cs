namespace PSTReader;

/// <summary>PidTagImportance: 0 low, 1 normal, 2 high.</summary>
public enum MessageImportance { Low, Normal, High }
