/*
 * Holds OS, processor, memory and graphics details plus a uuid, and is referenced by ReportDtoPu
 * and ReportDataDtoPu. The constructor copies its eight parameters into same-named public fields.
 */
using UnityEngine;

namespace NordeDexWebservice.Responses.Requests {
  public class SystemInfoDtoPu {
    public SystemInfoDtoPu(string os, string processor, int ram,
                         string graphicsAPI, string graphicsProcessor, int graphicsMemory,
                         string graphicsVendor, string uuid) {
      this.os   = os;
      this.processor   = processor;
      this.ram   = ram;
      this.graphicsAPI   = graphicsAPI;
      this.graphicsProcessor   = graphicsProcessor;
      this.graphicsMemory   = graphicsMemory;
      this.graphicsVendor   = graphicsVendor;
      this.uuid   = uuid;
    }

    public string os;
    public string processor;
    /// <summary>
    /// ram and graphicsMemory are ints with no unit defined here. The constructor stores whatever
    /// the caller passes.
    /// </summary>
    public int    ram;
    public string graphicsAPI;
    public string graphicsProcessor;
    public int    graphicsMemory;
    public string graphicsVendor;
    public string uuid;
  }
}
