/*
 * Implements IDanMu as stored room state plus five events. The add and remove accessors of these
 * events update their backing delegate fields without taking a lock. Each accessor reads the
 * current delegate, builds a combined or reduced copy and swaps it in with
 * Interlocked.CompareExchange, retrying until no other thread has changed the field in between.
 * The properties only read and write their backing fields. Start opens a blocking TCP connection
 * on port 443 to a host taken from the resource string table.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using SelneDex;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using dmTFmcOd1obbRXeyLM;

namespace DanmuStubs
{
    partial class DanmuClientStub : IDanMu
    {
        bool forbiddenWay2;
        bool inProcess;
        string roomId;
        int roomPeopleCount;
        List<DanmuInfo> danmuInfos;
        TcpClient tcpClient;
        NetworkStream networkStream;
        /// <summary>
        /// Backing delegates for the five events; each stays null until the first handler is added
        /// and returns to null when the last one is removed.
        /// </summary>
        Public.MyDelegate addDmLog;
        Public.PeopleCountHandler peopleCountChanged;
        Public.MyDeExceptionlegate addExceptionLog;
        Public.MyDelegate2 addPlatformGiftInfo;
        Public.MyDeExceptionlegate2 addDmExceptionLog;
        /// <summary>
        /// Exposes forbiddenWay2 under this name with no checks; the properties below likewise read
        /// and write their fields directly.
        /// </summary>
        public bool forbidden_way2 { get => forbiddenWay2; set => forbiddenWay2 = value; }
        public bool InProcess { get => inProcess; set => inProcess = value; }
        public string RoomID { get => roomId; set => roomId = value; }
        public int RoomPeopleCount { get => roomPeopleCount; set => roomPeopleCount = value; }
        public List<DanmuInfo> DanmuInfos { get => danmuInfos; set => danmuInfos = value; }

        /// <summary>
        /// A lock-free event accessor. Two threads adding handlers at once cannot lose one
        /// another's handler, because a stale snapshot fails the compare-and-swap and the loop
        /// retries.
        /// </summary>
        public event Public.MyDelegate AddDMLOG
        {
            add
            {
                Public.MyDelegate myDelegate = this.addDmLog;
                Public.MyDelegate myDelegate2;
                do
                {
                    myDelegate2 = myDelegate;
                    // Combining with a null field just yields value, so the first subscriber
                    // becomes the whole list.
                    Public.MyDelegate value2 = (Public.MyDelegate)Delegate.Combine(myDelegate2, value);
                    // CompareExchange returns what the field held before the call; if that differs
                    // from the snapshot, another thread changed it and the loop rebuilds from the
                    // newer value.
                    myDelegate = Interlocked.CompareExchange<Public.MyDelegate>(ref this.addDmLog, value2, myDelegate2);
                }
                while (myDelegate != myDelegate2);
            }
            remove
            {
                Public.MyDelegate myDelegate = this.addDmLog;
                Public.MyDelegate myDelegate2;
                do
                {
                    myDelegate2 = myDelegate;
                    // Delegate.Remove takes out the last occurrence of value's invocation list; a
                    // handler that was never added leaves the list unchanged, and removing the
                    // only handler yields null.
                    Public.MyDelegate value2 = (Public.MyDelegate)Delegate.Remove(myDelegate2, value);
                    myDelegate = Interlocked.CompareExchange<Public.MyDelegate>(ref this.addDmLog, value2, myDelegate2);
                }
                while (myDelegate != myDelegate2);
            }
        }

        /// <summary>
        /// The same compare-and-swap loop as AddDMLOG, for the people-count handler.
        /// </summary>
        public event Public.PeopleCountHandler RPCHasChanged
        {
            add
            {
                Public.PeopleCountHandler handler = this.peopleCountChanged;
                Public.PeopleCountHandler handler2;
                do
                {
                    handler2 = handler;
                    Public.PeopleCountHandler value2 = (Public.PeopleCountHandler)Delegate.Combine(handler2, value);
                    handler = Interlocked.CompareExchange<Public.PeopleCountHandler>(ref this.peopleCountChanged, value2, handler2);
                }
                while (handler != handler2);
            }
            remove
            {
                Public.PeopleCountHandler handler = this.peopleCountChanged;
                Public.PeopleCountHandler handler2;
                do
                {
                    handler2 = handler;
                    Public.PeopleCountHandler value2 = (Public.PeopleCountHandler)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange<Public.PeopleCountHandler>(ref this.peopleCountChanged, value2, handler2);
                }
                while (handler != handler2);
            }
        }

        /// <summary>
        /// The same compare-and-swap loop, for the exception log handler.
        /// </summary>
        public event Public.MyDeExceptionlegate AddExceptionLog
        {
            add
            {
                Public.MyDeExceptionlegate myDeExceptionlegate = this.addExceptionLog;
                Public.MyDeExceptionlegate myDeExceptionlegate2;
                do
                {
                    myDeExceptionlegate2 = myDeExceptionlegate;
                    Public.MyDeExceptionlegate value2 = (Public.MyDeExceptionlegate)Delegate.Combine(myDeExceptionlegate2, value);
                    myDeExceptionlegate = Interlocked.CompareExchange<Public.MyDeExceptionlegate>(ref this.addExceptionLog, value2, myDeExceptionlegate2);
                }
                while (myDeExceptionlegate != myDeExceptionlegate2);
            }
            remove
            {
                Public.MyDeExceptionlegate myDeExceptionlegate = this.addExceptionLog;
                Public.MyDeExceptionlegate myDeExceptionlegate2;
                do
                {
                    myDeExceptionlegate2 = myDeExceptionlegate;
                    Public.MyDeExceptionlegate value2 = (Public.MyDeExceptionlegate)Delegate.Remove(myDeExceptionlegate2, value);
                    myDeExceptionlegate = Interlocked.CompareExchange<Public.MyDeExceptionlegate>(ref this.addExceptionLog, value2, myDeExceptionlegate2);
                }
                while (myDeExceptionlegate != myDeExceptionlegate2);
            }
        }

        /// <summary>
        /// The same compare-and-swap loop, for the gift information handler.
        /// </summary>
        public event Public.MyDelegate2 AddPlatformGiftInfo
        {
            add
            {
                Public.MyDelegate2 myDelegate = this.addPlatformGiftInfo;
                Public.MyDelegate2 myDelegate2;
                do
                {
                    myDelegate2 = myDelegate;
                    Public.MyDelegate2 value2 = (Public.MyDelegate2)Delegate.Combine(myDelegate2, value);
                    myDelegate = Interlocked.CompareExchange<Public.MyDelegate2>(ref this.addPlatformGiftInfo, value2, myDelegate2);
                }
                while (myDelegate != myDelegate2);
            }
            remove
            {
                Public.MyDelegate2 myDelegate = this.addPlatformGiftInfo;
                Public.MyDelegate2 myDelegate2;
                do
                {
                    myDelegate2 = myDelegate;
                    Public.MyDelegate2 value2 = (Public.MyDelegate2)Delegate.Remove(myDelegate2, value);
                    myDelegate = Interlocked.CompareExchange<Public.MyDelegate2>(ref this.addPlatformGiftInfo, value2, myDelegate2);
                }
                while (myDelegate != myDelegate2);
            }
        }

        /// <summary>
        /// The same compare-and-swap loop, for the second exception log handler.
        /// </summary>
        public event Public.MyDeExceptionlegate2 AddDMExcepitonLog
        {
            add
            {
                Public.MyDeExceptionlegate2 myDeExceptionlegate = this.addDmExceptionLog;
                Public.MyDeExceptionlegate2 myDeExceptionlegate2;
                do
                {
                    myDeExceptionlegate2 = myDeExceptionlegate;
                    Public.MyDeExceptionlegate2 value2 = (Public.MyDeExceptionlegate2)Delegate.Combine(myDeExceptionlegate2, value);
                    myDeExceptionlegate = Interlocked.CompareExchange<Public.MyDeExceptionlegate2>(ref this.addDmExceptionLog, value2, myDeExceptionlegate2);
                }
                while (myDeExceptionlegate != myDeExceptionlegate2);
            }
            remove
            {
                Public.MyDeExceptionlegate2 myDeExceptionlegate = this.addDmExceptionLog;
                Public.MyDeExceptionlegate2 myDeExceptionlegate2;
                do
                {
                    myDeExceptionlegate2 = myDeExceptionlegate;
                    Public.MyDeExceptionlegate2 value2 = (Public.MyDeExceptionlegate2)Delegate.Remove(myDeExceptionlegate2, value);
                    myDeExceptionlegate = Interlocked.CompareExchange<Public.MyDeExceptionlegate2>(ref this.addDmExceptionLog, value2, myDeExceptionlegate2);
                }
                while (myDeExceptionlegate != myDeExceptionlegate2);
            }
        }

        public void Start(string room)
        {
            // A synchronous Connect blocks until the socket connects, and it has no try block, so
            // any SocketException goes straight to the caller.
            tcpClient.Connect(ResourceStrings.qxPIIU9vrg(0), 443);
        }
    }
}
