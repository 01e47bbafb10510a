using System.Collections.Generic;

namespace LanraTec.Models.Azure
{
    /// <summary>
    /// A generic wrapper whose Value list holds items of any model type.
    /// </summary>
    public class ResultsModel<TModel>
    {
        public List<TModel> Value { get; set; }
    }
}
