// A stand-in for a MongoDB server: it answers, on 127.0.0.1, only the handshake and the index commands
// that NLogger's set-up sends (hello/isMaster, ping, buildInfo, listIndexes, createIndexes, dropIndexes,
// create), keeping each collection's index specs in memory. No queries, no storage on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace PRIRATIX.Modular.Log
{
    public class MongoServer
    {
        private readonly TcpListener _listener;
        private readonly Dictionary<string, List<BsonDocument>> _indexes = new Dictionary<string, List<BsonDocument>>();
        private int _requestId;

        public MongoServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var server = new MongoServer(args.Length > 0 ? int.Parse(args[0]) : 27017);
            server.Start();
            Console.WriteLine("MongoDB stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var reader = new BinaryReader(client.GetStream()))
            using (var writer = new BinaryWriter(client.GetStream()))
            {
                try
                {
                    while (true)
                    {
                        int length = reader.ReadInt32();
                        int requestId = reader.ReadInt32();
                        reader.ReadInt32();
                        int opCode = reader.ReadInt32();
                        var body = new BinaryReader(new MemoryStream(reader.ReadBytes(length - 16)));
                        if (opCode == 2004)
                        {
                            body.ReadInt32();
                            while (body.ReadByte() != 0)
                            {
                            }
                            body.ReadInt64();
                            var reply = Run("admin", ReadDocument(body)).ToBson();
                            WriteHeader(writer, 16 + 20 + reply.Length, requestId, 1);
                            writer.Write(0);
                            writer.Write(0L);
                            writer.Write(0);
                            writer.Write(1);
                            writer.Write(reply);
                        }
                        else if (opCode == 2013)
                        {
                            body.ReadInt32();
                            body.ReadByte();
                            // Only the first section is parsed; later OP_MSG sections such as
                            // document sequences, which MongoDB accepts, are ignored.
                            var command = ReadDocument(body);
                            var reply = Run(command.GetValue("$db", "admin").AsString, command).ToBson();
                            WriteHeader(writer, 16 + 5 + reply.Length, requestId, 2013);
                            writer.Write(0);
                            writer.Write((byte)0);
                            writer.Write(reply);
                        }
                        writer.Flush();
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        private static BsonDocument ReadDocument(BinaryReader reader)
        {
            int size = reader.ReadInt32();
            reader.BaseStream.Position -= 4;
            return BsonSerializer.Deserialize<BsonDocument>(reader.ReadBytes(size));
        }

        private void WriteHeader(BinaryWriter writer, int length, int responseTo, int opCode)
        {
            writer.Write(length);
            writer.Write(Interlocked.Increment(ref _requestId));
            writer.Write(responseTo);
            writer.Write(opCode);
        }

        private BsonDocument Run(string db, BsonDocument command)
        {
            string name = command.GetElement(0).Name;
            string ns = db + "." + command[0];
            lock (_indexes)
            {
                switch (name)
                {
                    case "hello":
                    case "isMaster":
                    case "ismaster":
                        return new BsonDocument
                        {
                            { "isWritablePrimary", true }, { "ismaster", true }, { "helloOk", true },
                            { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                            { "localTime", DateTime.UtcNow }, { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "ok", 1 }
                        };
                    case "ping":
                        return new BsonDocument("ok", 1);
                    case "buildInfo":
                    case "buildinfo":
                        return new BsonDocument { { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } }, { "ok", 1 } };
                    case "create":
                        Collection(ns);
                        return new BsonDocument("ok", 1);
                    case "listIndexes":
                        // Listing the indexes of a collection that was never created gives an
                        // empty batch here, whereas MongoDB answers with a NamespaceNotFound
                        // error.
                        var batch = _indexes.TryGetValue(ns, out var list) ? new BsonArray(list) : new BsonArray();
                        return new BsonDocument { { "cursor", new BsonDocument { { "id", 0L }, { "ns", ns }, { "firstBatch", batch } } }, { "ok", 1 } };
                    case "createIndexes":
                        var indexes = Collection(ns);
                        int before = indexes.Count;
                        foreach (BsonDocument index in command["indexes"].AsBsonArray)
                        {
                            // An index whose name is already listed is skipped whatever its key or
                            // options, whereas MongoDB fails the command when a same-named index
                            // has a different key or options.
                            if (!indexes.Any(x => x["name"] == index["name"]))
                            {
                                indexes.Add(new BsonDocument("v", 2).AddRange(index));
                            }
                        }
                        return new BsonDocument { { "numIndexesBefore", before }, { "numIndexesAfter", indexes.Count }, { "ok", 1 } };
                    case "dropIndexes":
                        string indexName = command["index"].AsString;
                        // Any listed name can be dropped here, including _id_, and the index must
                        // be given as a single name string; MongoDB refuses to drop _id_ and also
                        // accepts "*" or a key pattern.
                        if (!_indexes.TryGetValue(ns, out var dropFrom) || dropFrom.RemoveAll(x => x["name"] == indexName) == 0)
                        {
                            return Failure(27, "IndexNotFound", "index not found with name [" + indexName + "]");
                        }
                        return new BsonDocument("ok", 1);
                    default:
                        return Failure(59, "CommandNotFound", "no such command: '" + name + "'");
                }
            }
        }

        private List<BsonDocument> Collection(string ns)
        {
            if (!_indexes.TryGetValue(ns, out var indexes))
            {
                indexes = new List<BsonDocument> { new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } } };
                _indexes[ns] = indexes;
            }
            return indexes;
        }

        private static BsonDocument Failure(int code, string codeName, string message)
        {
            return new BsonDocument { { "ok", 0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };
        }
    }
}
