namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class AsyncResult<T>
    {
        public T Result { get; set; }
        public string Description { get; set; }
        public int StatusCode { get; set; }
    }
}
