/*
 * Defines an exception that carries an optional string key, keeps that key through serialization
 * and shows it in ToString, plus a disposable manager that hands out CertStore, Request and
 * Service handles. The manager builds every handle through one generic factory, sets the handle's
 * Manager to itself and records it in a list. Dispose then releases every recorded handle
 * together, so handles made here should be used inside the manager's using block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
namespace obbeto
{
    // 这个类 ValriFenException 提供了一个自定义异常类，继承自 .NET 标准库的 Exception 类，
    // 用于表示签名操作中的异常情况。此类支持异常序列化、
    // 带错误键的异常构建、以及格式化消息传递的能力。它还能够在字符串表示中包含额外的错误信息。
    [Serializable]
    public class ValriFenException : Exception
    {
        public string Key { get; }

        public ValriFenException(string message) : base(message)
        {
        }

        public ValriFenException(string message, string key) : base(message)
        {
            Key = key;
        }

        /// <summary>
        /// The message is a composite format string filled from args by string.Format, which throws
        /// FormatException if a placeholder index has no matching argument.
        /// </summary>
        public ValriFenException(string message, string key, params object[] args)
            : base(string.Format(message, args))
        {
            Key = key;
        }

        // 是序列化构造函数
        protected ValriFenException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the key under the same "Key" name that GetObjectData writes, so both names
            // must stay equal.
            Key = (string)info.GetValue("Key", typeof(string));
        }

        // 重写了 GetObjectData 方法，用于序列化异常的附加数据（如 Key）
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Key", Key);
        }

        // 重写了 ToString 方法，返回包含异常 Key (如果存在) 的异常描述。
        public override string ToString()
        {
            // A null or empty key leaves the base text as it is; a key of "E1" appends " (Key:
            // E1)".
            if (!string.IsNullOrEmpty(Key))
            {
                return base.ToString() + " (Key: " + Key + ")";
            }

            return base.ToString();
        }
    }

    /// <summary>
    /// 这个类 ValriFenResourceManager_UsingClauseRequired 提供了一个资源管理器，
    /// 用于创建和释放与签名操作相关的 SafeHandle 对象，例如证书存储（CertStore）、
    /// 签名请求（Request）和签名服务（Service）。它确保在 using 块中使用时，所有创建的
    /// 资源都会自动释放，防止资源泄漏。
    /// </summary>
    public class ValriFenResourceManager_UsingClauseRequired : IDisposable
    {
        public List<SafeHandle> _createdSafeHandles = new List<SafeHandle>();

        protected internal T CreateObject<T>() where T : SafeHandle, IManagerAware, new()
        {
            // The new() constraint lets the factory build any handle type, and the manager
            // reference is set before the handle is recorded.
            T item = new T();
            item.Manager = this;
            _createdSafeHandles.Add(item);
            return item;
        }

        public CertStore CreateCertStore()
        {
            return CreateObject<CertStore>();
        }

        public Request CreateRequest()
        {
            return CreateObject<Request>();
        }

        public Service CreateService()
        {
            return CreateObject<Service>();
        }

        public void Dispose()
        {
            // Handles are disposed in creation order, and clearing the list afterwards means a
            // second Dispose call finds nothing left to release.
            foreach (var r in _createdSafeHandles)
                r.Dispose();
            _createdSafeHandles.Clear();
        }
    }
}
