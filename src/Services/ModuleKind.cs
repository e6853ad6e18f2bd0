/*
 * Kinds of programmable module, with Unknown covering anything not recognised.
 */
namespace SqlCopy.Services;

public enum ModuleKind { Unknown, View, StoredProcedure, Function, Trigger }
