// Substituto (stand-in) da API .NET do AutoCAD sobre a qual o Civil 3D roda, que não pode ser obtida aqui:
// só os tipos e membros que o plug-in chama. O desenho é montado pelo hospedeiro (example/) ou pelos testes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        // Mostra o diálogo real do Windows Forms, modal
        public static DialogResult ShowModalDialog(Form formulario)
        {
            return formulario.ShowDialog();
        }
    }

    public class Document
    {
        public Database Database { get; }

        public Document(Database database)
        {
            Database = database;
        }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public string GlobalName { get; }

        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        public double X { get; }
        public double Y { get; }

        public Point2d(double x, double y)
        {
            X = x; Y = y;
        }
    }

    public struct Point3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Point3d(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public struct Vector3d
    {
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public Vector3d(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead
    }

    public struct ObjectId
    {
        private readonly int indice;

        internal ObjectId(int indice)
        {
            this.indice = indice;
        }

        internal int Indice => indice;

        public static bool operator ==(ObjectId a, ObjectId b) => a.indice == b.indice;
        public static bool operator !=(ObjectId a, ObjectId b) => a.indice != b.indice;
        public override bool Equals(object obj) => obj is ObjectId outro && outro.indice == indice;
        public override int GetHashCode() => indice;
        public override string ToString() => $"({indice})";
    }

    public abstract class DBObject
    {
        public ObjectId Id { get; internal set; }
        public ObjectId ObjectId => Id;
        public Database Database { get; internal set; }
    }

    // O desenho: guarda os objetos sob os seus ObjectIds
    public class Database
    {
        private readonly List<DBObject> objetos = new List<DBObject>();
        public TransactionManager TransactionManager { get; }

        public Database()
        {
            TransactionManager = new TransactionManager(this);
        }

        // Acrescenta um objeto ao desenho e lhe dá um ObjectId
        public ObjectId Add(DBObject objeto)
        {
            objetos.Add(objeto);
            objeto.Id = new ObjectId(objetos.Count);
            objeto.Database = this;
            return objeto.Id;
        }

        internal DBObject Obter(ObjectId id) => objetos[id.Indice - 1];

        internal IEnumerable<ObjectId> Ids<T>() => objetos.OfType<T>().Cast<DBObject>().Select(o => o.Id);
    }

    public class TransactionManager
    {
        private readonly Database database;

        internal TransactionManager(Database database)
        {
            this.database = database;
        }

        public Transaction StartTransaction() => new Transaction(database);
    }

    public class Transaction : IDisposable
    {
        private readonly Database database;

        internal Transaction(Database database)
        {
            this.database = database;
        }

        /// <summary>
        /// This stub ignores the mode and returns the stored object as it is. AutoCAD opens the
        /// object in that mode, so an object opened ForRead cannot be modified there.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode modo) => database.Obter(id);

        /// <summary>
        /// Commit does nothing in this stub, because objects change in the Database directly. In
        /// AutoCAD, changes made within a transaction take effect only on commit.
        /// </summary>
        public void Commit()
        {
        }

        /// <summary>
        /// Dispose does nothing here. In AutoCAD, disposing a transaction that was not committed
        /// aborts it and undoes its changes.
        /// </summary>
        public void Dispose()
        {
        }
    }

    // Bloco: lista os ids das entidades acrescentadas a ele
    public class BlockTableRecord : DBObject, IEnumerable
    {
        private readonly List<ObjectId> ids = new List<ObjectId>();

        public ObjectId AppendEntity(DBObject entidade)
        {
            ids.Add(Database.Add(entidade));
            return entidade.Id;
        }

        public IEnumerator GetEnumerator() => ids.GetEnumerator();
    }

    public struct Extents3d
    {
        public Point3d MinPoint { get; }
        public Point3d MaxPoint { get; }

        public Extents3d(Point3d minPoint, Point3d maxPoint)
        {
            MinPoint = minPoint; MaxPoint = maxPoint;
        }
    }
}
