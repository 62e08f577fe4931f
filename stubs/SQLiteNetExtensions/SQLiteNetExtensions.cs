// Stand-in for SQLiteNetExtensions (relationships over sqlite-net): the relationship attributes and the
// recursive Delete the project calls. Navigation properties derive from SQLite.IgnoreAttribute, so sqlite-net's
// CreateTable leaves them out; a foreign key column is indexed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace SQLiteNetExtensions.Attributes
{
    [Flags]
    public enum CascadeOperation { None = 0, CascadeRead = 1, CascadeInsert = 2, CascadeDelete = 4, All = 7 }

    public abstract class RelationshipAttribute : IgnoreAttribute
    {
        public CascadeOperation CascadeOperations { get; set; }
    }

    /// <summary>A list of child rows whose [ForeignKey(typeof(Parent))] column holds this row's primary key.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class OneToManyAttribute : RelationshipAttribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class ManyToOneAttribute : RelationshipAttribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : IndexedAttribute
    {
        public ForeignKeyAttribute(Type foreignType) { ForeignType = foreignType; }
        public Type ForeignType { get; }
    }
}

namespace SQLiteNetExtensions.Extensions
{
    public static class WriteOperations
    {
        /// <summary>Deletes the row; when recursive, first the rows of its CascadeDelete OneToMany lists
        /// (found by foreign key, so the lists need not be loaded), and theirs in turn.</summary>
        public static void Delete(this SQLiteConnection conn, object element, bool recursive)
        {
            conn.RunInTransaction(() => DeleteRow(conn, element, recursive));
        }

        static void DeleteRow(SQLiteConnection conn, object element, bool recursive)
        {
            var type = element.GetType();
            var key = conn.GetMapping(type).PK?.GetValue(element);
            if (recursive && key != null)
                foreach (var childType in CascadeChildTypes(type))
                {
                    var child = conn.GetMapping(childType);
                    var fk = childType.GetProperties().First(p => p.GetCustomAttribute<ForeignKeyAttribute>()?.ForeignType == type);
                    var column = child.Columns.First(c => c.PropertyName == fk.Name).Name;
                    var where = $" from \"{child.TableName}\" where \"{column}\" = ?";
                    if (CascadeChildTypes(childType).Any())
                        foreach (var row in conn.Query(child, "select *" + where, key))
                            DeleteRow(conn, row, true);
                    else
                        conn.Execute("delete" + where, key);
                }
            conn.Delete(element);
        }

        static IEnumerable<Type> CascadeChildTypes(Type type) =>
            from p in type.GetProperties()
            let a = p.GetCustomAttribute<OneToManyAttribute>()
            where a != null && a.CascadeOperations.HasFlag(CascadeOperation.CascadeDelete)
            select p.PropertyType.IsArray ? p.PropertyType.GetElementType() : p.PropertyType.GetGenericArguments()[0];
    }
}
