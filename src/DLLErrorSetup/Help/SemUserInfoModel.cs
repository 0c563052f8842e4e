namespace DLLErrorSetup.Help
{
    /// <summary>
    /// Sem用户传输信息
    /// </summary>
    public class SemUserInfoModel
    {
        /// <summary>
        /// Groupid
        /// </summary>
        public string Groupid { get; set; }

        /// <summary>
        /// Y_adid
        /// </summary>
        public string Y_adid { get; set; }
        /// <summary>
        /// FName
        /// </summary>
        public string FName { get; set; }
        /// <summary>
        /// Planid
        /// </summary>
        public string Planid { get; set; }
        /// <summary>
        /// ID
        /// </summary>
        public string ID { get; set;}
        /// <summary>
        /// keywordid
        /// </summary>
        public string keywordid { get; set; }
        /// <summary>
        /// ad_id
        /// </summary>
        public string ad_id { get; set; }
        /// <summary>
        /// cid
        /// </summary>
        public string cid { get; set; }
        /// <summary>
        /// yclid
        /// </summary>
        public string yclid { get; set; }
        /// <summary>
        /// gclid
        /// </summary>
        public string gclid { get; set; }
    }
}
