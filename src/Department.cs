namespace PullRecord
{
    /// <summary>
    /// parentnumber holds the deptnumber of the parent department, so the hierarchy is linked by
    /// these string keys.
    /// </summary>
    public class Department
    {
        /// <summary>
        /// 部门id
        /// </summary>
        public string deptnumber { get; set; }
        /// <summary>
        /// 部门中文名
        /// </summary>
        public string deptname { get; set; }
        /// <summary>
        /// 父部门号
        /// </summary>
        public string parentnumber { get; set; }

        /// <summary>
        /// 部门地址
        /// </summary>
        public string deptaddr { get; set; }
        /// <summary>
        /// 部门经理
        /// </summary>
        public string deptperson { get; set; }
        /// <summary>
        /// 部门电话
        /// </summary>
        public string deptphone { get; set; }
    }
}
