namespace DORVOLIO.Models.Dto
{
    /// <summary>
    /// 店铺 Tokens 表
    /// </summary>
    public class Tokens
    {
        public int? Type { get; set; }
        public string Token { get; set; }
    }
}
