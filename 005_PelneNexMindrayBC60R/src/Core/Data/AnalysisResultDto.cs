using System;
using System.Collections.Generic;

namespace PelneNex.Core.Data
{
    /// <summary>
    /// Analysis Result Header 테이블에 저장할 데이터
    /// </summary>
    public class AnalysisResultDto
    {
        /// <summary>
        /// Analysis Result Header ID (저장 후 설정됨)
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Specimen ID (ORC.3)
        /// </summary>
        public string SpecimenId { get; set; }

        /// <summary>
        /// 장비 OID
        /// </summary>
        public string EquipmentId { get; set; }

        /// <summary>
        /// 검체 유형 (ORC.12)
        /// </summary>
        public string SampleType { get; set; }

        /// <summary>
        /// 결과 수신 일시 (OBR.7)
        /// </summary>
        public DateTime ReceivedDateTime { get; set; }

        /// <summary>
        /// 수신한 원본 HL7 Raw 메시지 (한글 깨짐 문제 해결을 위해 string으로 저장)
        /// </summary>
        public string RawData { get; set; }

        /// <summary>
        /// 메시지 전송 일시 (NULL 가능, 전송 시 나중에 UPDATE로 설정)
        /// </summary>
        public DateTime? SentDateTime { get; set; }

        /// <summary>
        /// 전송한 HL7 메시지 따옴표 제거된 내용 (NULL 가능)
        /// </summary>
        public string Hl7Message { get; set; }

        /// <summary>
        /// HL7 ACK 응답 (Base64 인코딩된 16진수, NULL 가능)
        /// </summary>
        public string AckResponse { get; set; }

        /// <summary>
        /// 검사 항목 리스트 (OBX 세그먼트들)
        /// </summary>
        public List<AnalysisResultItemDto> Items { get; set; }

        /// <summary>
        /// Items starts as an empty list, never null, so callers can add OBX items right away.
        /// </summary>
        public AnalysisResultDto()
        {
            Items = new List<AnalysisResultItemDto>();
        }
    }

    /// <summary>
    /// Analysis Result Item 테이블에 저장할 데이터
    /// </summary>
    public class AnalysisResultItemDto
    {
        /// <summary>
        /// Analysis Result Item ID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Analysis Result Header ID (FK)
        /// </summary>
        public int AnalysisResultId { get; set; }

        /// <summary>
        /// 파라미터 코드 (OBX.3.1, 예: W-BC, W-RBC, W-PLT)
        /// </summary>
        public string AnalyteCode { get; set; }

        /// <summary>
        /// 파라미터 값 (OBX.5)
        /// </summary>
        public string AnalyteValue { get; set; }

        /// <summary>
        /// 순번
        /// </summary>
        public int? SequenceNumber { get; set; }
    }
}
