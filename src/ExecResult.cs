using System;

namespace PullRecord
{
    /// <summary>
    /// 表示一个方法的执行结果
    /// </summary>
    [Serializable]
    public class ExecResult
    {
        /// <summary>
        /// 结果类型
        /// </summary>
        public ErrType errType { get; set; } = ErrType.Verification;
        /// <summary>
        /// 操作是否成功
        /// </summary>
        public bool result { get; set; } = false;
        /// <summary>
        /// 提示信息
        /// </summary>
        public string msg { get; set; }
        /// <summary>
        /// 扩展数据
        /// </summary>
        public object data { get; set; }
    }
}
