// Core Lib 1.1.0
