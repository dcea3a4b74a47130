namespace EnterpriseWechatService
{
    /// <summary>
    /// 执行的时候的错误类型
    /// </summary>
    public enum ErrType
    {
        /// <summary>
        /// 校验
        /// </summary>
        Verification
    }
}
