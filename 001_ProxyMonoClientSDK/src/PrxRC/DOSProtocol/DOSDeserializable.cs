using System.IO;

namespace Proxy.Mono.ClientSDK.PrxRC.DOSProtocol
{
    /// <summary>
    /// Интерфейс объекта, принимающего в качестве аргумента объект BinaryReader. 
    /// Т.е позволяющий себя десериализовать.
    /// Данный интерфейс предназначен для десериализации внутренних объектов Payload сообщений
    /// </summary>
    public interface DOSDeserializable
    {
        /// <summary>
        /// Reads the object's fields from reader, which leaves the reader positioned after that
        /// object's data.
        /// </summary>
        void Deserialize(BinaryReader reader);
    }
}
