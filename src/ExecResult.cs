namespace EnterpriseWechatService
{
    /// <summary>
    /// Common result envelope. result starts false, so any path that never sets it reads as a
    /// failure.
    /// </summary>
    [System.Serializable]
    public class ExecResult
    {
        /// <summary>
        /// 是否执行成功
        /// </summary>
        public bool result { get; set; } = false;
        /// <summary>
        /// 提示信息
        /// </summary>
        public string msg { get; set; }

        /// <summary>
        /// 返回值
        /// </summary>
        public object data { get; set; }

        /// <summary>
        /// 执行的时候的错误类型
        /// </summary>
        public ErrType errType { get; set; } = ErrType.Verification;

        // 接口URL
        public string InterfaceUrl;

        public string strResponse;
        
        public string strRequest;
    }
}
