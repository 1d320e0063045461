namespace PSTReader;

/// <summary>PidTagImportance; the values match MsgKit's MessageImportance, which EML casts to.</summary>
public enum MessageImportance { Low, Normal, High }
