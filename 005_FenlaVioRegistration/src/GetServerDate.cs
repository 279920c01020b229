/*
 * Declares a parameterless callback returning a nullable DateTime as the server date.
 */
using System;

namespace FenlaVio.Registration
{
    public delegate DateTime? GetServerDate();
}
