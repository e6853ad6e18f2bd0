/*
 * Kinds of database object, from schemas and tables to indexes and constraints.
 */
namespace SqlCopy.Models;

public enum DatabaseObjectType
{
    Schema,
    Table,
    View,
    StoredProcedure,
    UserDefinedFunction,
    Trigger,
    UserDefinedType,
    Index,
    Constraint
}
