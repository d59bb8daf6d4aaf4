/*
 * Generic holder that carries one value of any type T in its Data property.
 */
using Newtonsoft.Json;

namespace Zenratec.Hdp.Timeback.Models
{
    public class JsonData<T>
    {
        public T Data { get; set; }
    }
}
