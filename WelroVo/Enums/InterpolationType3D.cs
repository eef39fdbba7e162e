using System;
using System.ComponentModel;

namespace WelroVo.Enums
{
    /// <summary>
    /// Internal Documentaion
    /// </summary>
    enum JpipStatus
    {
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        NonInitialised = 0x0000,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        InProgress = 0x0001,
        /// <summary>
        /// Internal Documentaion
        /// </summary>
        Complete = 0x0002
    }

    /// <summary>
    /// Internal Documentation
    /// </summary>
    public enum InterpolationType3D
    {
        /// <summary>
        /// Internal Documentation
        /// </summary>
        NearestNeighbour = 0x00,
        /// <summary>
        /// Internal Documentation
        /// </summary>
        Trilinear = 0x01
    }
}
