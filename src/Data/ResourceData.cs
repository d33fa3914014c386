/*
 * Keeps a fixed table of embedded resources as text, keyed by names shaped like image paths, and
 * hands them out by name. Init fills the table once. GetRes looks up a key and returns an empty
 * string for any name not present, including every name asked for before Init has run. Callers
 * therefore need Init to have run first and must treat "" as not found.
 */
using System.Collections.Generic;

namespace Zalvenia.Teltatix.Data
{
    internal static class ResourceData
    {
        /// <summary>
        /// Filled only by Init. Keys are exact, case-sensitive strings such as
        /// "Light/check-line.png", and with the default comparer a null key makes the lookup throw.
        /// </summary>
        private static readonly Dictionary<string, string> Map = new Dictionary<string, string>();

        /// <summary>
        /// Guards Init: Dictionary.Add throws on a key that already exists, so without this flag a
        /// second Init would fail on the first entry.
        /// </summary>
        private static bool _init;

        /// <summary>
        /// Returns "" on a miss, never null. For example, "Dark/close-line.png" is not in the table
        /// and yields "", while "Light/close-line.png" is found.
        /// </summary>
        public static string GetRes(string name)
        {
            if (Map.TryGetValue(name, out string d)) return d;
            return "";
        }

        public static void Init()
        {
            // The flag is set before any entry is added, so it is already true while the entries
            // go in.
            if (_init) return;
            _init = true;
            // This entry sits at the root key, with no "Dark/" or "Light/" prefix.
            Map.Add("logo.png", "iVBORw0KGgoAAAANSUhEUgAAAFYAAABWCAYAAABVVmH3AAAAAXNSR0IArs4c6QAAA+NJREFUeAHtncFu00AQhmuE0gs8ABIcc0kegHvg0ndoT0U8FNAb78CF9imSXHIEiQdoL8kl/GOyxnFnB9Bm7DH6I1n27nhn/v0y9lZkVpyd8eNCoGp73e/31Wq1eldV1TX652g/a9u9rhHvAb5XiHczn88/ob33itWX3wbser1+gYl9xrHoK7gWB1BvcVzNZrMfmn0sfU9EKGBWEaAetLw5aGm+9LHAbOuswcrjP3SmtkWJFtHU7hvb9VMRjEfvGpNptKP9ZTKZvJ9Op9+bTseLzWbzcrfbfYCGixRGNOH6Y2prZ9zfXhNmaD/X7jtVHzTdw9cacf64FtSPG7LjHjc3C9X5+fmrvqCmSQvc7Xb7LbUxiQcsZFlQQ68J0HeH4zK3FqR3bANVJtY3VC1m+4tOsNMZtsHXBGhY4JDFXl0LarBJ8FjOUdYEgZtbC0YJFo+gvH9DfHJaRgkWROchqP4SMdO0jBIsHsGjNUGbWF990KIusKME2xe0kjgEW0LPGEuwBpwSE8GW0DPGEqwBp8REsCX0jLEEa8ApMRFsCT1jLMEacEpMBFtCzxhLsAacEhPBltAzxhKsAafERLAl9IyxBGvAKTERbAk9YyzBGnBKTARbQs8YS7AGnBITwZbQM8YSrAGnxFSDxW/jUp/afKTcp2n0dNGN2dXUk4yThUkZu2p7lAK17kTb9lNfSyyJ2fF7pKljC9+sqw3x2/gNlL5OatG+kAK15XKZulzPiPXI/0HTo37pQDZLEZ/6e746wLFTtGju64w9lKffaTcM0Qext6LJiL02bH2bVC3pHbvHZC5xDA5XNOC4wvG7YLeDysrmzq3uzZyWoxJE3NQu5A27uUN0oj72K84Ld3JGAEkC1Me+1ZLgCKzhI5wpeuHxaMHKN933E4bM/O+2TYV7YiiIBEiABP6CgLl4dRaHUPuoZG6R9WXBRv9zJrq+9I8wR8ktmYBj0A3LiJ/dRxVdn8BUwUbfRxVdXxYs/hAOvY8qur4sWBii76OKrk9/FeAdFnofVXR9VsaKjZ8CAuriVeCPQw8ECNYpFQiWYJ0IOLllxhKsEwEnt8xYgnUi4OSWGUuwTgSc3DJjCdaJgJNbZizBOhFwcsuMJVgnAk5umbEE60TAyS0zlmCdCDi5ZcYSrBMBJ7dqxqLSRN275KTBdKtp0fpMJ47GnBYVLHSoe5cc9VmuNS1an+XD06ZqUcGi0kR2Kob4aFq0vqHE5rSo9bG4OfQ+quj65EtWMxbvjcF3KkJD/R84iJZuNkbXJ3rVjE0TkcyQWlRMRMo63XcqIs4/7aOKri9x5JkESIAESIAERkHgJyElBKLd1CEKAAAAAElFTkSuQmCC");
            // The "Dark/" entries cover check, download, loader and refresh, with no dark close
            // entry.
            Map.Add("Dark/check-line.png", "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAtUlEQVRIS+2U0Q2DMBBD7QnKKGxQdZOyERu0o3SUbuIqUiKhS65HWvhAgs8oei92LhA7f9yZj1MQNnyciiTdAVxJTstYmyTI8EcG30i+iuRvgYFPJJ+bJYjgSVQlkDQCGO1J7LisgVcCSQOAN4ALgCpukayFewnSNJQLqyQ98KYgLXqQXrgraElyPW4y70l/HVNz4sJw76YlCd/BL7V0v4MsGUjO4d/NbAgT9ALt/lMQNnj8ij5Eik4ZCqi8gwAAAABJRU5ErkJggg==");
            Map.Add("Dark/download-2-line.png", "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAoUlEQVRIS+2V0Q2AIAxEe5PJKG5m3EQnqwElAQE5MUQ/5PvaV64tQDofdM4v3wKoqtobA6ALo4U28Q+oDtRvUWSRqo4iMlV92wUzAKtPzuWYkpBicrczHllqYAWSJD/nqQKOBcvZla28CZCBFG1pBgQQU2po7jmhLCInycke3YABvQ9gqmQ0/s8Ie7CIyMAEE5oVgIkWjQhqktz60VoI3QEbRMR6GVI3GNYAAAAASUVORK5CYII=");
            Map.Add("Dark/loader-4-line.png", "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAABuklEQVRIS8VV0VXCQBCczQd79yUdABUIFYAdYAVgBWolSgdQgelAqECsQOwAvnLHR9a3vMMHCYEE4XmfucvMztzuHOHKi66Mj/8nSJKkF0XRQER6AJpB8YKIpmmaTqy102MuFCpYr9ftNE1fACjwsTUVkQdr7eLQoYMEAfwdQB3AiohiADEzxyJSd861lZiIngDcAFgyc4uIllmSHEGSJE0i+gjgM2buH/pRgcLZsYiMrbXjUgqcc+ppF8AnM2uVuaqqdN6eAr1QIlJrVsysSv4EroXsEXjvVe6AiCbMPKxSadHZPQLn3BzALRHd64Veg0AU1BhzsQHMKtgQiEirqK+LVIWO+soWmCXQYWmcY5H3vi8ibwBmxpjf4Tx4yQBGxhgdotLLOfcK4DHbIEVtuhSRTlmbdLq992pPXUTudvMpd5k7gzY3xnROSQjgOjsaH3v25OZAP4Qc0mnWjNHseS5SEsDVd/V8JSLt7NljYbclARGNiWhUq9V0TjSDFLAbwm4TiFEU9bb7u6oL+30bZCGXjjk1E5FhpbjeRQsPzjA8OI2w9x3si89+cE5dbtn9i0VCqbArW1WVcz/ETNsZ4ijTggAAAABJRU5ErkJggg==");
            Map.Add("Dark/refresh-line.png", "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAABt0lEQVRIS7VVi1FCQQzcrUA7UCpQKhAqUCsQK1A6oASoQKxAqECsQO1AO9AK1tk3ueeB9x7vOUNmboZPkt3kNjniwMYD58deAEkTAGcAzuMcA3iLsyK5biPZCCDJCR8iaVuODwBTkquSUxFA0hWApwh4BzA3Y5JmDkmnAOxzD+Ak/OYkp7sgTQBug5k5aNZGX5JB7HMEYEHS32vbApA0CqZffS4/2rkJkOu8XbsAZr3cx7oEHuSeXTnJQfKpAUItvlSzH5DsVUXcjau4AFBXkQNYBZeB/EjS8uxlGck6Pgdwe5IinNhV+LfOlrXJihs6MAfQTqYNyXHn7OEoqcpDssr9ByD90SexpNT7X3kWADxEXgljkg7obCHT1yzgk6SHcauCJYAbALck/bmXSUrxjiteslVjmf6392bsLniia5KlQbOSercp5sArY5Las9WicEhLzkNmkGq5dTVJ3mGjxlURIN6cdzHRM5KLNgBJZu27G5amv2mbJhDnrrYqgHUavFCNFefN6XfDtrXkEqm2B8ftcuJ8ukvFvBioqZ1dnkwD+ZipWX9nT6ZXQquk9wJ0veAmv4MD/ACzob0ZLE0segAAAABJRU5ErkJggg==");
            // The "Light/" set repeats the dark names and adds close-line.png, giving five entries
            // against four.
            Map.Add("Light/check-line.png", "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAyklEQVRIS+2Uuw3DIBCGjyto41G8QZRNcHH7pORRJKNklGxCRGQihDGPBIpIdmnB9/HfHTAY/LHBfDgExQr/T4mISCDiWSm1hLG6JHBwxtjNgRHxIqV8eMnPghBurV2MMfduCUpwJ9okIKIZAOb4JPG41MA3AiHExDl/AsApFddLauF7CT4NS0la4EmB+7kHaYXvClKS9+J1FHPli3uVHdPwxH5jCzyb4JuGph6mqou2Jpm01tfi6xYtqBK0Qrvd5BrxkaBYpeElegGFqXUZeu6Z8gAAAABJRU5ErkJggg==");
            Map.Add("Light/close-line.png", "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAA20lEQVRIS+2UwQ3CMAxFfy8+swmMAJtktGwCI8AmnH1CllIpBNs/PVRc2mNl/5d8f2fBzt+ysz4OAHU4tKiUcrLuWus7U2F1LsCaRORuwqp6iyAzdRngAeAM4OlBOvELgJeqXr2DpBaJiAuZFTcH0pg2oS+INTX70pOvc6N7MEJa45Q4vcF6igFiv0PPx8TRG1jD4Ln9cgfvxZkCxoE2kTBdm27gpaUNOY1wD2ExtWX7GaiXrmgZ2SaHaZmFsE22p8Ld0G74ZldY95/Hjr7BGwpoTDdouaUHgDr4ASFyuhlpWaMFAAAAAElFTkSuQmCC");
            Map.Add("Light/download-2-line.png", "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAp0lEQVRIS+2VURLCIAxEk5PJUfiBQ+2P403syXRop06rpKxxGPsB38u+sAmg0nlpZ385FyDn/CgnBkAXRguL8QA0B2pEtIsopRRV9drMbRHcAMSa9nBMSYhpXoAvgNXABuTD/N2nCShVGJBq5S5ABWLG4gZsIMFqaO05oSIiJ2mW/XQCBvR/AFMlo1n/jG0P7iJyYTYTmglA2F00YpNL8tWP5iF0BzwByvB6GeQuxqAAAAAASUVORK5CYII=");
            Map.Add("Light/loader-4-line.png", "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAABy0lEQVRIS8VVQVIiQRDMKgKC2/KDxReIL1j8gb7A8UAzt3Vfsutt6LmML5AfLLxAfYH6A7j2oXsjjcaAgcZZlbAj5jLdk9lVlZkjOPCSA+Pj6wnyPB+GEC5CCEMA/Vjxk4jMROSmKIrZvi4kKxiNRgMAv0WEwMkVQpi1Wq3Loiiedh3aSUBwEfkLoAdgCWDKx1o7zbKs1+12B957El8B+AZg4Zw7qqpqUSfZIsjzvO+9v4vgc+fc2a4PCRTPViGEqizLqlEFxhj29AeAB+fcMAXeVH0bFXCg3nu2Zumc638UnJfYIDDGsMwLADfW2qzpLRuryBhzD+AYwDkHegiCQFBr7acZsN6iFwJVPUrpOlVVVNRj/YJ1Aprl+3taZIw5A3ALYG6tfTXnziGLyPVkMqGJGq/xePwnhPCzLpCUTBeqetK0TXR3p9Nhe3qqerqeT1vDXDPavbX25K0SIji9w+zaaM+WD/gi5hDdzIyZquqvVCUEb7fbtzEQl6o6qJ/dF3YrEohI5b2/LsuSPmEG0fGME87pJRAZ56v99aqTel8FWcylfZ2aq2r2X3G9jhZvy9ig9ChhrmcRmfJ59w/nreE23f+0SEgRHpzgH90l0hmbr13iAAAAAElFTkSuQmCC");
            Map.Add("Light/refresh-line.png", "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAB/UlEQVRIS7VVzVHrQAyWnJlcoQNIBYEKIBU8qABzsOLbgw4oIdxs7eGZCggVABUQOggd5N0yPqwYZXY9m2A7NjPRKRlL+j59qx+EAxseOD/sBUiSJEbEsYicIeIZABwDwAIRFwAwz/P8pY1kI0CSJJrwHwBo0jZbAsA9M8/rnGoBiOgKAJ5dwKeIzJS1MUZZQ5qmp9Za9bkDgBPnN2Pm+12QWoA4jo+Hw6Ey06CHNvpEpCDqc4SIj3me6//KtgDSNL1cr9eLoihWfR7fyfmmIABwHcq1BUBEyrrYx7oOXMlZa18BYMnMI+9TAbhu0UddlWU56luFJiQireIirCIEmCPiH4f8xMxxH5nUNyBZxVcATh7fERBF0SjLMpWsswUyLZj5XANDAAkzicibMWbSObtzJKJNHmbe5P4B4D/0SRxoX4XVAegQjaMommRZpo/V2VybfgQBX8x8ultBAQA3InJrjNHfvYyINvG7TfKjTX+rvVsfqsJRSLJu0E5+I5ObA10ZsZdnSyLn4JfcSkQmfrl11crtsMvGVaGJptPpTET+6kSLyIMx5rENgIiU9U1Zlud101+7TQMQzb3UdT0YDF784LmuGbt17e/F1pLzpBoPjrsJegeq6W6o5F1E7prk3HsyHZC+jTJV1v/9ybTW6hFqbem9AF0fuMnv4ADfk+v5Ga08o7cAAAAASUVORK5CYII=");
        }
    }
}
