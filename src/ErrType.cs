namespace PullRecord
{
    /// <summary>
    /// 执行结果类型
    /// </summary>
    public enum ErrType
    {
        /// <summary>
        /// 验证
        /// </summary>
        Verification
    }
}
