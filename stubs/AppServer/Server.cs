// Stand-in for the application server that KNmCompe calls: it serves the contract
// KNmCompeBD.ServiceReference.IKNmCompeWCF over WCF net.tcp itself (.NET Message Framing in
// duplex mode, the WCF client package's binary session encoder) on 127.0.0.1, since no WCF
// server package is served here. Each connection is one session (see Session.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using KNmCompeBD.ServiceReference;

namespace AppServer
{
    /// <summary>
    /// Listens from the constructor until Dispose, which also closes every open connection.
    /// </summary>
    public class Server : IDisposable
    {
        private const string Ns = "http://kactus";
        private static readonly Type[] KnownTypes = { typeof(object[]) };
        private readonly TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly Dictionary<string, List<object>> providers;

        /// <summary>
        /// AppServer port provider...
        /// </summary>
        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args.Skip(1).ToArray());
            Console.WriteLine("AppServer listening on 127.0.0.1:" + args[0] + ", providers: " + string.Join(", ", args.Skip(1)));
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(int port, params string[] providerNames)
        {
            providers = providerNames.ToDictionary(name => name, name => new List<object>());
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(Accept);
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                    client.Close();
                clients.Clear();
            }
        }

        private async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return;
                }
                lock (clients)
                    clients.Add(client);
                _ = Task.Run(() => Serve(client));
            }
        }

        /// <summary>
        /// Reads the framing records of one connection: the preamble, then sized envelopes, each
        /// answered with the reply of its operation, until the end record.
        /// </summary>
        private void Serve(TcpClient client)
        {
            MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            Session session = new Session(providers);
            client.NoDelay = true;
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    while (true)
                    {
                        switch (stream.ReadByte())
                        {
                            // Version, mode, via and encoding records are read and dropped without
                            // checking their values; a WCF net.tcp service checks each one and
                            // answers a value it cannot serve with a framing fault record before
                            // closing.
                            case 0x00: ReadBytes(stream, 2); break;
                            case 0x01:
                            case 0x03: ReadBytes(stream, 1); break;
                            case 0x02: ReadBytes(stream, ReadSize(stream)); break;
                            case 0x0C: stream.WriteByte(0x0B); break;
                            case 0x06:
                                // Sized envelopes of any length are read, with no size limit; a
                                // WCF service on a default NetTcpBinding refuses a request larger
                                // than its 65,536-byte MaxReceivedMessageSize.
                                Message request = encoder.ReadMessage(new ArraySegment<byte>(ReadBytes(stream, ReadSize(stream))), buffers);
                                ArraySegment<byte> reply = encoder.WriteMessage(Dispatch(session, request), int.MaxValue, buffers);
                                MemoryStream envelope = new MemoryStream();
                                envelope.WriteByte(0x06);
                                WriteSize(envelope, reply.Count);
                                envelope.Write(reply.Array, reply.Offset, reply.Count);
                                envelope.WriteTo(stream);
                                break;
                            case 0x07: stream.WriteByte(0x07); return;
                            default: return;
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            finally
            {
                lock (clients)
                    clients.Remove(client);
            }
        }

        /// <summary>
        /// Calls the session's method whose OperationContract has the request's Action, with the
        /// in and ref parameters read from the body; a FaultException goes back as a SOAP fault.
        /// </summary>
        private static Message Dispatch(Session session, Message request)
        {
            // An Action that no operation of the contract declares makes First throw here instead
            // of producing a reply; a WCF service answers such a message with an
            // ActionNotSupported fault.
            MethodInfo method = typeof(IKNmCompeWCF).GetMethods().First(m => m.GetCustomAttribute<OperationContractAttribute>().Action == request.Headers.Action);
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            using (XmlDictionaryReader body = request.GetReaderAtBodyContents())
            {
                body.ReadStartElement(method.Name, Ns);
                foreach (ParameterInfo parameter in parameters.Where(p => !p.IsOut))
                    args[parameter.Position] = Serializer(parameter.ParameterType, parameter.Name).ReadObject(body);
            }
            Message reply;
            try
            {
                object result = method.Invoke(session, args);
                reply = Message.CreateMessage(request.Version, method.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new Body(writer =>
                {
                    writer.WriteStartElement(method.Name + "Response", Ns);
                    if (method.ReturnType != typeof(void))
                        Serializer(method.ReturnType, method.Name + "Result").WriteObject(writer, result);
                    foreach (ParameterInfo parameter in parameters.Where(p => p.ParameterType.IsByRef))
                        Serializer(parameter.ParameterType, parameter.Name).WriteObject(writer, args[parameter.Position]);
                    writer.WriteEndElement();
                }));
            }
            catch (TargetInvocationException e) when (e.InnerException is FaultException fault)
            {
                reply = Message.CreateMessage(request.Version, fault.Code, fault.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private static DataContractSerializer Serializer(Type type, string rootName)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, rootName, Ns, KnownTypes);
        }

        private static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                size |= (b & 0x7F) << shift;
                if (b < 0x80)
                    return size;
            }
        }

        private static void WriteSize(Stream stream, int size)
        {
            for (; size >= 0x80; size >>= 7)
                stream.WriteByte((byte)(size | 0x80));
            stream.WriteByte((byte)size);
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer);
            return buffer;
        }

        private class Body : BodyWriter
        {
            private readonly Action<XmlDictionaryWriter> write;

            public Body(Action<XmlDictionaryWriter> write) : base(true)
            {
                this.write = write;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                write(writer);
            }
        }
    }
}
