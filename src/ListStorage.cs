using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Resto.Front.Api.AlvaBex
{
    /// <summary>
    /// Элемент хранилища, привязанный к заказу
    /// </summary>
    public interface IStorageItem
    {
        Guid orderId { get; }
    }

    /// <summary>
    /// Хранилище списка данных в файле JSON
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ListStorage<T> where T : class, IStorageItem
    {
        /// <summary>
        /// Имя файла
        /// </summary>
        readonly string fileName;

        /// <summary>
        /// Данные
        /// </summary>
        readonly List<T> items = new List<T>();

        /// <summary>
        /// Конструктор, читает список из файла, если он есть
        /// </summary>
        /// <param name="fileName"></param>
        public ListStorage(string fileName)
        {
            this.fileName = fileName;
            if (File.Exists(fileName))
                items = JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(fileName)) ?? items;
        }

        /// <summary>
        /// Данные заказа или null
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public T GetData(Guid orderId)
        {
            return items.FirstOrDefault(a => a.orderId == orderId);
        }

        /// <summary>
        /// Добавить данные
        /// </summary>
        /// <param name="data"></param>
        public void AddData(T data)
        {
            items.Add(data);
        }

        /// <summary>
        /// Удалить данные заказа
        /// </summary>
        /// <param name="orderId"></param>
        public void RemoveData(Guid orderId)
        {
            items.RemoveAll(a => a.orderId == orderId);
        }

        /// <summary>
        /// Записать список в файл
        /// </summary>
        public void Save()
        {
            File.WriteAllText(fileName, JsonConvert.SerializeObject(items));
        }
    }
}
