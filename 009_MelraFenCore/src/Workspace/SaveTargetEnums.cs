namespace MelraFen.Core.Workspace;

/// <summary>저장 기본값 선호.</summary>
public enum SaveDefaultPreference { Ask, AlwaysWorkspace, AlwaysFile }

/// <summary>저장 대상 종류.</summary>
public enum SaveTargetKind { Work, File, Ask }
