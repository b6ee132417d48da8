/*
 * The biology enums. Their numbers are saved on creatures and in lineage packages, so they never
 * change: 0 always means absent, so an unset ZDO int reads as Unknown or as no stage.
 */
namespace RenbeNor;

/// <summary>The stage at which an offspring record was committed (saved in KT.CreatedStage.v1).</summary>
public enum LifeStage { Birth = 1, Hatch = 2, Growth = 3 }

/// <summary>Saved under BiologyRuntime.SexKey; one to three are the public values.</summary>
public enum BiologicalSex { Unknown = 0, None = 1, Male = 2, Female = 3 }

/// <summary>How a species is given a sex; Unknown means the profile defines none.</summary>
public enum SexMode { Unknown = 0, Vanilla = 1, Sexless = 2, MaleFemale = 3 }

/// <summary>How a species reproduces; Vanilla leaves the game's own procreation alone.</summary>
public enum BirthMode { Vanilla = 0, NativeLitter = 1, LiveBirth = 2, DirectOffspring = 3, EggLaying = 4 }
